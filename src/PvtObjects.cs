/*
 * Plain data holders: a PvtCmdType records a name with input and output sizes, and a PvtCommand
 * pairs a numeric value and a name with an array of such types, all set by the constructors.
 */
using System;

namespace ImageDiags
{
    //pvt command type properties
    public class PvtCmdType
    {
        public String name;
        public uint insize;
        public uint outsize;

        public PvtCmdType(string cmdname, uint inputsize, uint outputsize)
        {
            name = cmdname;
            insize = inputsize;
            outsize = outputsize;
        }
    }

    public class PvtCommand
    {
        public string name;
        public uint value;
        public PvtCmdType[] types;

        public PvtCommand(uint cmdvalue, string cmdname, PvtCmdType[] cmdtypes)
        {
            value = cmdvalue;
            name = cmdname;
            types = cmdtypes;
        }
    }
}
