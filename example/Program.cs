using System;
using System.Collections;
using System.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.module.WinEventLogModule;

namespace WinEventLogExample
{
    // Does the agent's part: makes a scan task of its KEY=VALUE arguments, runs the module and prints its answer.
    class Program
    {
        static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();

            Hashtable task = new Hashtable();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                task[arg.Substring(0, eq)] = arg.Substring(eq + 1);
            }

            DTOResponse response = new WinEventLog().Execute(new DTORequest(task));

            if (response.Error != null)
                Console.WriteLine(response.Error);
            foreach (T_Data row in response.Data ?? new T_Data[0])
                Console.WriteLine(string.Join(" ", row.Cooked.Select(c => c.ScanDetail + "=" + c.CookedData)));

            // The position of each log, to pass to the next run.
            foreach (string key in task.Keys.Cast<string>().Where(k => k.Contains(".LastRecord")).OrderBy(k => k))
                Console.WriteLine("{0}={1}", key, task[key]);
        }
    }
}
