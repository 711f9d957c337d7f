/*
 * Reads per-fan error logs through a PrivateWMI method call and writes a decoded text listing to
 * Log. Collect90BFanErrors requests fan numbers 1 to MAX_FANS in turn, and each reply fills
 * outdata. It walks outdata as a header followed by log records of timestamp, datestamp and
 * fixed-size readings, and gathers the text for all fans in one writer, which is appended after
 * the loop. GetErrorMessage turns a reading's status byte into text. A non-zero call result stops
 * the remaining fans, and an exception replaces the collected text with its message.
 */
using System;
using System.IO;

namespace ImageDiags
{
    class Fan : ToolBase
    {
        public Fan() : base("FAN","Fan Information", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            isHPSpecific = true;
        }

        public override void Run()
        {
            Log.Write(Collect90BFanErrors());
        }
        #region 90B

        /// <summary>
        /// outdata layout: byte 0 is the log count and byte 1 the readings per log (HEADER_SIZE 2).
        /// Each log then has 3 time bytes and 4 date bytes (7 in all), followed by numReadings
        /// readings of 3 bytes each: status, target tach and actual tach.
        /// </summary>
        private const int MAX_FANS = 3;
        private const int HEADER_SIZE = 2;
        private const int TIMESTAMP_SIZE = 3;
        private const int DATESTAMP_SIZE = 4;
        private const int LOG_HEADER_SIZE = 7;
        private const int LOG_READINGS_SIZE = 45;
        private const int LOG_READING_SIZE = 3;
        /// <summary>
        /// Divided by a tach byte to give RPM.
        /// </summary>
        private const uint RPM_CONVERSION_FACTOR = 245760;

        /// <summary>
        /// Independent bit flags tested against a reading's status byte.
        /// </summary>
        private const uint FSM_FAN_ON_TA_STALL = 0x01;
        private const uint FSM_FAN_ON_TA_NOT_REACH_TARGET_SPEED = 0x02;
        private const uint FSM_FAN_ON_TB_STALL = 0x04;
        private const uint FSM_FAN_ON_TB_NOT_REACH_TARGET_SPEED = 0x08;

        private string Collect90BFanErrors()
        {
            StringWriter sw = new StringWriter();

            try
            {
                PrivateWMI p = new PrivateWMI();

                uint u = 1;
                uint command = PrivateWMI.FanErrorCommandType;

                // Both buffers are sized from the fan-error entry of PvtReadTypes. outdata is
                // refilled by each call.
                byte[] indata = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanErrorIndex].insize];
                byte[] outdata = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanErrorIndex].outsize];
                string result = null;

                uint numLogs = 0;
                uint numReadings = 0;
                uint numLogBytes = 0;
                uint index = 0;

                // One writer collects every fan's logs. It is written to sw only after the loop,
                // so its text follows any "No fan error…" lines.
                StringWriter currLog = new StringWriter();

                for (int fan = 1; fan <= MAX_FANS; fan++)
                {
                    // indata[0] selects which fan the call reports on.
                    indata[0] = Convert.ToByte(fan);
                    uint code = p.ExecuteMethod(u, command, indata, ref outdata, out result);

                    // break skips the remaining fans, but logs gathered for earlier fans are still
                    // written after the loop.
                    if (code != 0)
                    {
                        sw.WriteLine("Error: " + code + " - " + PrivateWMI.GetErrorCode(code));
                        break;
                    }
                    numLogs = outdata[0];

                    if (numLogs == 0)
                    {
                        sw.WriteLine("No fan error logs found for fan #" + fan);
                        continue;
                    }

                    // numReadings applies to every log of this fan. With zero, each log prints
                    // only its time, its date and the column titles.
                    numReadings = outdata[1];
                    if (numReadings == 0)
                    {
                        sw.WriteLine("No fan error readings found for fan #" + fan);
                    }

                    index = HEADER_SIZE;

                    // index is reset to HEADER_SIZE for each fan, and moved past the unread
                    // readings when a log stops early, so each log is read from its own record.
                    for (int log = 1; log <= numLogs; log++)
                    {
                        // Bytes print in hex without padding, so 0x09, 0x05, 0x30 give "9:5:30 ".
                        currLog.Write(string.Format("{0:X}:{1:X}:{2:X} ", outdata[index], outdata[index + 1], outdata[index + 2]));
                        index += TIMESTAMP_SIZE;

                        // The last two date bytes print in swapped order: bytes 01 02 03 04 give
                        // "1-2-43".
                        currLog.WriteLine(string.Format("{0:X}-{1:X}-{2:X}{3:X}", outdata[index], outdata[index + 1], outdata[index + 3], outdata[index + 2]));
                        index += DATESTAMP_SIZE;

                        currLog.WriteLine("TargetTachRPM    ActualTachRPM    Message");
                        for (int reading = 0; reading < numReadings; reading++)
                        {
                            if(outdata[index] == 0)
                            {
                                // This skips the rest of the record so index lands on the next
                                // log. With 15 readings and a zero status at reading 4, it skips
                                // (15-4)*3 = 33 bytes.
                                index += (uint)(numReadings - reading) * LOG_READING_SIZE;
                                break;
                            }

                            string err = GetErrorMessage(outdata[index]);
                            // Example: a tach byte of 0x80 (128) gives 245760 / 128 = 1920 RPM.
                            uint targetRPM = RPM_CONVERSION_FACTOR / outdata[index + 1];
                            uint actualRPM = RPM_CONVERSION_FACTOR / outdata[index + 2];

                            // An actual reading of 968 RPM or below is reported as 0.
                            if (!(actualRPM > 968)) actualRPM = 0;

                            // The status byte is also shown in decimal in parentheses after its
                            // messages.
                            currLog.WriteLine(string.Format("{0,-17}{1,-17}{2}({3})",targetRPM, actualRPM, err, outdata[index]));

                            index += LOG_READING_SIZE;
                        }
                    }
                }
                sw.WriteLine(currLog.ToString());

                sw.WriteLine("Finished.");
            }
            catch (Exception e)
            {
                sw.WriteLine(e.Message);
            }

            return sw.ToString();
        }

        /// <summary>
        /// Each set flag adds its own sentence, so 0x05 gives "Fan A stall. Fan B stall. ". A value
        /// with none of the four bits set yields an empty string.
        /// </summary>
        private string GetErrorMessage(uint error)
        {
            string errorMessage = "";
            if ((error & FSM_FAN_ON_TA_STALL) != 0)
            {
                errorMessage += "Fan A stall. ";
            }
            if ((error & FSM_FAN_ON_TA_NOT_REACH_TARGET_SPEED) != 0)
            {
                errorMessage += "Fan A did not reach target speed. ";
            }
            if ((error & FSM_FAN_ON_TB_STALL) != 0)
            {
                errorMessage += "Fan B stall. ";
            }
            if ((error & FSM_FAN_ON_TB_NOT_REACH_TARGET_SPEED) != 0)
            {
                errorMessage += "Fan B did not reach target speed. ";
            }

            return errorMessage;
        }

        #endregion

    }
}
