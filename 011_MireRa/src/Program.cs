/*
 * Starts or stops a set of Windows services in parallel and reports the outcome as the process
 * exit code. The set is either the built-in name list or the lines of a file named by the second
 * argument. Each name becomes one WindowsService task, all tasks are awaited together, and the
 * first false result sets the code to 4. Other codes are 0 for success, 1 for no arguments, 2 for
 * an unknown command and 3 for an empty or unreadable list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace MireRa
{
    [SupportedOSPlatform("windows")]
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {                
                return 1;
            }

            // Lower-casing makes the command case-insensitive, so "STOP" matches "stop"; arguments
            // past the second are ignored.
            string command = args[0].ToLower();
            string arg1 = string.Empty;

            if (args.Length > 1)
            {
                arg1 = args[1];
            }
                        
            switch (command)
            {
                case "start":
                    return await ServiceStart(arg1);

                case "stop":
                    return await ServiceStop(arg1);

                default:
                    return 2;
            }           
        }


        private static async Task<int> ServiceStart (string commandArg)
        {
            var serviceTasks    = new List<Task<bool>>();            
            var returnVal       = 0;
            var services        = GetServiceList(commandArg);

            // An empty list also covers a list file that could not be read, because GetServiceList
            // swallows the read error.
            if (services.Count == 0)
            {
                return 3;
            }

            foreach (var service in services)
            {                
                // No task is awaited inside this loop, so all services are handled concurrently;
                // Start yields before its blocking work.
                serviceTasks.Add(WindowsService.Start(service, default));
            }

            await Task.WhenAll(serviceTasks);

            foreach (var task in serviceTasks)
            {
                // The tasks are already complete after WhenAll, so this await only reads each
                // result. A service that does not exist reports true and leaves the code at 0.
                if (! await task)
                {                    
                    returnVal = 4;
                    break;
                }
            }
            return returnVal;
        }
        
        
        private static async Task<int> ServiceStop(string commandArg)
        {
            var serviceTasks    = new List<Task<bool>>();            
            var returnVal       = 0;
            var services        = GetServiceList(commandArg);

            if (services.Count == 0)
            {
                return 3;
            }
            
            foreach (var service in services)
            {                
                serviceTasks.Add(WindowsService.Stop(service, default));
            }

            await Task.WhenAll(serviceTasks);

            foreach (var task in serviceTasks)
            {
                if (! await task)
                {                    
                    returnVal = 4;
                    break;
                }
            }

            return returnVal;
        }
        
        private static List<string> GetServiceList(string commandArg)
        {
            var services = new List<string>();
            
            if (commandArg.Length == 0)
            {
                services.AddRange(IxdeTecDefs.Services);
                return services;
            }
            
            try
            {
                // Each line becomes one service name, blank lines included; any exception while
                // reading leaves the list empty.
                services = File.ReadAllLines(commandArg).ToList();
            } 
            catch
            {
            }

            return services;                       
        }

    }
}
