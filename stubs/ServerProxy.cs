// Stand-in for the monitoring agent's framework (com.branovik.agent.framework.serverproxy and .exception):
// the data that a module answers with, and the errors it throws.
using System;

namespace com.branovik.agent.framework.serverproxy
{
    public class T_Data
    {
        public int TaskID;
        public string LocalScanTime;
        public T_Cooked[] Cooked;
    }

    public class T_Cooked
    {
        public string ScanDetail;
        public string CookedData;
    }
}

namespace com.branovik.agent.framework.exception
{
    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string message) : base(message)
        {
        }
    }

    public class MissingParameterException : Exception
    {
        public MissingParameterException(string message) : base(message)
        {
        }
    }
}
