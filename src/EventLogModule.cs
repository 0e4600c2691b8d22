/*
 * Runs one event-log collection task. It reads the task ID and the target address, then lets
 * EventLogParser turn the request parameters into a list of EventLogQuery objects and one shared
 * EventLogFilter. Each query then fetches its events through that filter. For a remote target in a
 * deployment that is not None, it first opens a WNet connection to the target's ADMIN$ share and
 * makes sure RemoteRegistry is running; the finally block closes that connection. Data from all
 * queries is merged and sorted by scan time into the response, each query's last record and
 * signature are written back into the parameter hashtable, and failures become error responses
 * with a numeric code prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.exception;
using log4net;

namespace com.branovik.agent.module.WinEventLogModule
{
    public class WinEventLog : NBaseModule
    {
        public WinEventLog()
        {
            this.moduleName = "WinEventLogModule.dll";
        }

        public override DTOResponse Execute(DTORequest taskParameter)
        {
            // The start time feeds the runtime logged in the finally block.
            DateTime dtStartTime = DateTime.Now;
            EventLogParser naParser = new EventLogParser();
            ArrayList arrQuery = new ArrayList();
            EventLogFilter naFilter = new EventLogFilter();
            string strTargetURI = string.Empty;
            bool bLocal = true;
            DTOResponse response = null;
            // Read once so that every record and any error response carry the same scan time.
            string currentTime = Utility.GetCurrentTimeString();
            // Stays "0" when the request has no task ID. It is read before anything can throw, so
            // error responses carry the ID when one is present.
            string taskID = "0";
            WNetConnection wnetConn = null;

            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Execute: WinEventLog: Started.");
                }

                Hashtable hash = taskParameter.getTaskParameter();

                if (hash[Keys.TASK_ID] != null)
                {
                    taskID = hash[Keys.TASK_ID].ToString();
                }

                // A missing or blank target URI throws MissingParameterException here, which gives
                // a 101 response.
                strTargetURI = naParser.ParseString(taskParameter.getTaskParameter(), Keys.TARGET_URI);
                
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Target URI parameter received: {0}",strTargetURI);
                }

                // Fills arrQuery and naFilter. Invalid or missing values end the whole task with a
                // 102 or 101 response before any connection is opened.
                naParser.Parse(taskParameter, arrQuery, naFilter);
                
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Parsed task parameters.");
                }

                try
                {
                    // Only deployments other than None treat the target as possibly remote;
                    // otherwise the target is forced to the loopback address.
                    if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.None)//remote
                    {
                        if (!Utility.IsLocalHost(strTargetURI))
                        {
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("Establishing WNet connection to remote device {0}...", strTargetURI);
							}

                            // Connects to the target's ADMIN$ share with the agent credentials.
                            // The connection object is assigned before Connect, so the finally
                            // block disconnects it even if Connect itself throws.
                            wnetConn = new WNetConnection(CredentialsConfig.Instance.AgentUserName,
                                CredentialsConfig.Instance.AgentPassword,
                                @"\\" + strTargetURI + @"\ADMIN$");
                            wnetConn.Connect();

							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("Connected to remote machine: {0}", strTargetURI);
							}

                            // Set only after Connect has returned, and passed to every query so
                            // that each one reads remotely.
                            bLocal = false;

                            //Checking Remote Registry Service
                            try
                            {
                                // A failure to check, enable or start RemoteRegistry propagates
                                // and ends the task with a 201 response.
                                this.CheckService("RemoteRegistry", strTargetURI);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                        else
                        {
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("Target URI is pointing at the local machine. ");
							}

                            // Local targets are normalised to the loopback address, whatever form
                            // the URI had.
                            strTargetURI = "127.0.0.1";
                        }
                    }
                    else
                    {
                        strTargetURI = "127.0.0.1";
						if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("Event logs are on the local machine.");
						}
                    }
				   
				   if (Logger.IsDebugEnabled)
					   {
						   Logger.DebugFormat("Number of logs to query: {0}", arrQuery.Count);
					   }

					   if (Logger.IsDebugEnabled)
					   {
						   Logger.DebugFormat("Processing queries...");
					   }

                   // Each query is tried on its own. An exception from one log is logged, the
                   // remaining logs are still queried, and the failed query is still passed to
                   // GenerateDTOResponse and to the write-back loop below.
                   foreach (EventLogQuery q in arrQuery)
                    {
                        try
                        {
                            q.GetEvents(naFilter, naParser, strTargetURI, bLocal);
                        }
                        catch (Exception E)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("Unable to get events for the {0}log: {1}", q.LogName, E.Message);
                            }
                        }
                    }
                }
                catch (IOException)//failed to connect to event log
                {
                    // An IOException from the connection or service steps is reported with a
                    // generic message and becomes a 201 response.
                    throw new Exception("Could not access event logs.");
                }
                catch (Exception)
                {
                    throw;
                }

                // A null result means no query reported any data, and it yields an empty response.
                T_Data[] dt1 = this.GenerateDTOResponse(arrQuery, taskID, currentTime);

                if (dt1 != null)
                    response = new DTOResponse(dt1);
                else
                    response = new DTOResponse();

                string strKey = string.Empty;
                string strVal = string.Empty;

                // Writes each query's LastRecord and LastRecordSignature under the same Log.N keys
                // that Parse reads them from. N is the query's original slot index, not its
                // position in arrQuery, which can differ when slots were skipped.
                foreach (EventLogQuery q in arrQuery)
                {
                    strKey = string.Format("Log.{0}.LastRecord", q.LogIndex);
                    strVal = string.Format("{0}", q.LastRecord);
                    hash[strKey] = strVal;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Last record for {0} log: {1}", q.LogName, hash[strKey]);
                    }

                    strKey = string.Format("Log.{0}.LastRecordSignature", q.LogIndex);
                    strVal = string.Format("{0}", q.LastRecordSign);
                    hash[strKey] = strVal;

                    if (Logger.IsDebugEnabled && !string.IsNullOrEmpty(strVal))
                    {
                        Logger.DebugFormat("Last record signature for {0} log: {1}", q.LogName, hash[strKey]);
                    }
                }
            }
            catch (InvalidParameterException e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(e);
                }
                // The code is prefixed to the message: 102 for invalid parameters, 101 for missing
                // ones, and 201 for anything else below.
                response = new DTOResponse(taskID, currentTime, "102 " + e.Message);
            }
            catch (MissingParameterException e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(e);
                }
                response = new DTOResponse(taskID, currentTime, "101 " + e.Message);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(e);
                }
                response = new DTOResponse(taskID, currentTime, "201 " + e.Message);
            }
            finally
            {

                if (wnetConn != null)
                {
                    wnetConn.Disconnect();
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("Disconnected from WNet connection.");
					}
                }

                if (Logger.IsDebugEnabled)
                {
                    DateTime dt = DateTime.Now;
                    TimeSpan span = dt.Subtract(dtStartTime);
                    Logger.DebugFormat("Runtime: {0}ms", span.TotalMilliseconds);
                }
            }

            return response;
        }

        /// <summary>
        /// Lets each query append its T_Data records, then sorts all of them together by
        /// LocalScanTime. Returns null rather than an empty array when nothing was reported.
        /// ArrayList.Sort is not stable, so records with equal times may change order.
        /// </summary>
        private T_Data[] GenerateDTOResponse(ArrayList arrQuery, string taskId, string scanTime)
        {
            ArrayList arrData = new ArrayList();

            foreach (EventLogQuery q in arrQuery)
            {
                q.ReportData(arrData, taskId, scanTime);
            }

            if (arrData.Count > 0)
            {
                arrData.Sort(0, arrData.Count, new T_DataComparer());
                return (T_Data[])(arrData.ToArray(typeof(T_Data)));
            }

            return null;
        }

        /// <summary>
        /// If the service is not running, it is enabled first when it is disabled and then started
        /// with a one-second timespan. When it is already running nothing is changed. Any exception
        /// from RemoteServiceUtil propagates to the caller.
        /// </summary>
        private void CheckService(string serviceName, string remoteMachineName)
        {
            if (!RemoteServiceUtil.IsRunning(serviceName, remoteMachineName))
            {
                if (RemoteServiceUtil.IsDisabled(serviceName, remoteMachineName))
                {
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("{0} is disabled on {1}.", serviceName, remoteMachineName);
					}

                    RemoteServiceUtil.EnableService(serviceName, remoteMachineName);
					
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("{0} has been enabled on {1}.", serviceName, remoteMachineName);
					}
                }

                TimeSpan ts = TimeSpan.FromMilliseconds(1000);
                RemoteServiceUtil.StartService(serviceName, remoteMachineName, true, ts);
            }

			// Logged after StartService returns, without checking the service state again.
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("{0} is running on {1}.", serviceName, remoteMachineName);
			}
        }
    }

    /// <summary>
    /// Orders T_Data by LocalScanTime, parsing both strings with DateTime.Parse under the current
    /// culture on every comparison. A string that fails to parse throws during the sort, and the
    /// general catch in Execute turns that into a 201 response.
    /// </summary>
    class T_DataComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            T_Data t_x = (T_Data)x;
            T_Data t_y = (T_Data)y;
        
            return (DateTime.Parse(t_x.LocalScanTime).CompareTo(DateTime.Parse(t_y.LocalScanTime)));
        }
    }
}
