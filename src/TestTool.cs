/*
 * A configurable test tool that sleeps about one second per iteration and logs each zero-based
 * index. It then writes a blank log line and defers to the base Run.
 */
using System.Threading;

namespace ImageDiags
{
    public class TestTool : ToolBase
    {
        int iterations = 1;

        public TestTool() : base("TESTTOOL", "Test tool")
        {
        }

        public TestTool(string cmd, string desc, int iterations, bool enabled, int exitCode) : base(cmd, desc, "This is a test.")
        {
            this.iterations = iterations;
            this.enabled = enabled;
            this.exitCode = exitCode;
            // A non-zero exitCode also sets errorMessage, so a failed result can be simulated.
            // With iterations 3, Run logs 0, 1 and 2 over about three seconds.
            if (this.exitCode != 0)
                errorMessage = "Tool error";
        }

        public override void Run()
        {
            for (int i = 0; i < iterations; ++i)
            {
                Thread.Sleep(1000);
                Log.Write("iteration {0} complete", i);
            }
            Log.Write();
            base.Run();
        }
    }
}
