// Stand-in for the monitoring agent's framework (com.branovik.agent.framework), the host that loads
// WinEventLogModule: only the members that the module calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using com.branovik.agent.framework.serverproxy;
using log4net;

namespace com.branovik.agent.framework
{
    public class AgentLog
    {
        private readonly ILog m_log;

        public AgentLog(ILog log)
        {
            m_log = log;
        }

        public bool IsDebugEnabled { get { return m_log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return m_log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return m_log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return m_log.IsErrorEnabled; } }

        public void Debug(object message) { m_log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { m_log.DebugFormat(format, args); }
        public void Info(object message) { m_log.Info(message); }
        public void InfoFormat(string format, params object[] args) { m_log.InfoFormat(format, args); }
        public void WarnFormat(string format, params object[] args) { m_log.WarnFormat(format, args); }
        public void Error(object message) { m_log.Error(message); }
        public void ErrorFormat(string format, params object[] args) { m_log.ErrorFormat(format, args); }
    }

    public abstract class NBaseModule
    {
        protected string moduleName;
        protected AgentLog Logger;

        protected NBaseModule()
        {
            Logger = new AgentLog(LogManager.GetLogger(GetType()));
        }

        public abstract DTOResponse Execute(DTORequest taskParameter);
    }

    // The host makes one of a scan task's parameters; the module writes each log's position back into them.
    public class DTORequest
    {
        private readonly Hashtable m_taskParameter;

        public DTORequest(Hashtable taskParameter)
        {
            m_taskParameter = taskParameter;
        }

        public Hashtable getTaskParameter()
        {
            return m_taskParameter;
        }
    }

    public class DTOResponse
    {
        public T_Data[] Data { get; private set; }
        public string TaskID { get; private set; }
        public string ScanTime { get; private set; }
        public string Error { get; private set; }

        public DTOResponse()
        {
        }

        public DTOResponse(T_Data[] data)
        {
            Data = data;
        }

        public DTOResponse(string taskID, string scanTime, string error)
        {
            TaskID = taskID;
            ScanTime = scanTime;
            Error = error;
        }
    }

    public static class Keys
    {
        public const string TASK_ID = "TaskID";
        public const string TARGET_URI = "TargetURI";
    }

    public static class NLocalMsg
    {
        private static readonly Dictionary<string, string> s_messages = new Dictionary<string, string>
        {
            { "AG_ERR_VERIT_012", "A required parameter is missing" },
            { "AG_ERR_WMI_032", "The parameter is not an integer" },
            { "AG_ERR_CMN_002", "Invalid parameter" },
            { "AG_ERR_EVLOG_001", "MaximumRecordPerScan must be above 0" },
            { "AG_ERR_EVLOG_002", "IgnoreMinutesBefore must be above 0" },
            { "AG_ERR_EVLOG_005", "Unknown event type in TypeList" }
        };

        public static string Get_Exception_String(string code, int n)
        {
            string message;
            return s_messages.TryGetValue(code, out message) ? message : code;
        }
    }

    // The agent's settings, read from the running program's appSettings.
    public class ApplianceConfig
    {
        public enum AgentDeployType { None, Remote }

        public static readonly ApplianceConfig Instance = new ApplianceConfig();

        public AgentDeployType DeployType { get; set; }

        private ApplianceConfig()
        {
            string deployType = ConfigurationManager.AppSettings["DeployType"];
            DeployType = string.IsNullOrEmpty(deployType) ? AgentDeployType.None
                : (AgentDeployType)Enum.Parse(typeof(AgentDeployType), deployType, true);
        }
    }

    public class CredentialsConfig
    {
        public static readonly CredentialsConfig Instance = new CredentialsConfig();

        public string AgentUserName { get; set; }
        public string AgentPassword { get; set; }

        private CredentialsConfig()
        {
            AgentUserName = ConfigurationManager.AppSettings["AgentUserName"];
            AgentPassword = ConfigurationManager.AppSettings["AgentPassword"];
        }
    }
}
