/*
 * Console entry point that turns command-line flags into a single heartbeat request to an
 * integrator URL and returns the request's result code as the exit code. Arguments are first
 * scanned into local values. Logging is pointed at a directory only when -lp is given. The chosen
 * heartbeat type then decides which fields must be present before the IntegratorCommClient is
 * called. The exit code stays -1 when the URL or a required field is missing.
 */
using System;
using TCIntegratorCommHelper.Common;

namespace TCIntegratorCommHelper
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            // Exit code returned whenever no request is sent.
            int ret = -1;
            string logDirPath = string.Empty;
            string integratorUrl = string.Empty;
            string sub_uid = string.Empty;
            int event_type = -1;
            // Used only by Agent heartbeats when -ttl is absent or not a number.
            int ttl = 360;
            // Agent is the default. The flags -a, -vs, -vtech, -svchk and -pchk each overwrite it,
            // so the last of them on the command line wins.
            HeartbeatType heartbeat_type = HeartbeatType.Agent;
            string sid = string.Empty;
            string remoteTaskID = string.Empty;
            bool isStart = false;
            string tech_user_name = string.Empty;
            string process_name = string.Empty;
            bool skipCertValidation = false;
            string configPath = string.Empty;

            Console.WriteLine("****** Starting ******");
            // A flag's value is read from args[i + 1], but that slot is not skipped, so a value
            // spelled like a flag, as in "-n -sv", also triggers that flag. A value flag in the
            // last position is ignored, and a repeated flag keeps its last value.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-url")
                {
                    if (i + 1 < args.Length)
                    {
                        integratorUrl = args[i + 1];
                    }
                }
                else if (args[i] == "-suid")
                {
                    if (i + 1 < args.Length)
                    {
                        sub_uid = args[i + 1];
                    }
                }
                else if (args[i] == "-et")
                {
                    // A missing or non-numeric value keeps event_type at -1 rather than failing.
                    if (i + 1 < args.Length && Int32.TryParse(args[i + 1], out int eventTypeValue))
                    {
                        event_type = eventTypeValue;
                    }
                }
                else if (args[i] == "-ttl")
                {
                    if (i + 1 < args.Length)
                    {
                        if (Int32.TryParse(args[i + 1], out int ttlValue))
                        {
                            ttl = ttlValue;
                        }
                    }
                }
                else if (args[i] == "-a")
                {
                    heartbeat_type = HeartbeatType.Agent;
                }
                else if (args[i] == "-vs")
                {
                    heartbeat_type = HeartbeatType.ViewerStartEndSession;
                }
                else if (args[i] == "-sid")
                {
                    if (i + 1 < args.Length)
                    {
                        sid = args[i + 1];
                    }
                }
                else if (args[i] == "-rtid")
                {
                    if (i + 1 < args.Length)
                    {
                        remoteTaskID = args[i + 1];
                    }
                }
                else if (args[i] == "-isStart")
                {
                    isStart = true;
                }
                else if (args[i] == "-vtech")
                {
                    heartbeat_type = HeartbeatType.ViewerRemoteTechName;
                }
                else if (args[i] == "-tu64")
                {
                    if (i + 1 < args.Length)
                    {
                        // The tech name arrives in EncodeSpecial form. Bad input decodes to an
                        // empty string, which later fails the ViewerRemoteTechName field check.
                        tech_user_name = args[i + 1].DecodeSpecial();
                    }
                }
                else if (args[i] == "-svchk")
                {
                    heartbeat_type = HeartbeatType.ServiceCheck;
                }
                else if (args[i] == "-pchk")
                {
                    heartbeat_type = HeartbeatType.ProcessCheck;
                }
                else if (args[i] == "-n")
                {
                    if (i + 1 < args.Length)
                    {
                        process_name = args[i + 1];
                    }
                }
                else if (args[i] == "-sv")
                {
                    skipCertValidation = true;
                }
                else if (args[i] == "-lp")
                {
                    if (i + 1 < args.Length)
                    {
                        logDirPath = args[i + 1];
                    }
                }
                else if (args[i] == "-cfg")
                {
                    if (i + 1 < args.Length)
                    {
                        configPath = args[i + 1];
                    }
                }
            }

            // The log directory is assigned, and the arguments and config path are logged, only
            // when -lp was supplied.
            if (logDirPath != string.Empty)
            {
                BALog.LogDirectoryPath = logDirPath;
                BALog.Log("****** Starting ******");
                BALog.Log("Arguments - " + string.Join(" ", args));
                BALog.Log("ConfigFilePath: " + configPath);
            }

            if (!string.IsNullOrEmpty(integratorUrl))
            {
                bool readyForRequest = true;
                // skipCertValidation and configPath come straight from -sv and -cfg; without -cfg
                // an empty path is passed.
                var client = new IntegratorCommClient(integratorUrl, skipCertValidation, configPath);
                // Each branch checks the fields its heartbeat type needs and then configures the
                // client. A missing field clears readyForRequest instead of returning early, so
                // the failure is logged below. Example: "-url U -vs -sid S" without -rtid leaves
                // readyForRequest false and ret at -1.
                if (heartbeat_type == HeartbeatType.Agent)
                {
                    if (!string.IsNullOrEmpty(sub_uid))
                    {
                        client.SetHeartbeatForAgent(sub_uid, event_type, ttl);
                    }
                    else
                    {
                        readyForRequest = false;
                    }
                }
                else if (heartbeat_type == HeartbeatType.ViewerStartEndSession)
                {
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(remoteTaskID))
                    {
                        client.SetHeartbeatForViewerStartEndSession(sid, remoteTaskID, isStart);
                    }
                    else
                    {
                        readyForRequest = false;
                    }
                }
                else if (heartbeat_type == HeartbeatType.ViewerRemoteTechName)
                {
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(tech_user_name))
                    {
                        client.SetHeartbeatForViewerSendRemoteTechUser(sid, tech_user_name);
                    }
                    else
                    {
                        readyForRequest = false;
                    }
                }
                else if (heartbeat_type == HeartbeatType.ProcessCheck || heartbeat_type == HeartbeatType.ServiceCheck)
                {
                    if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(process_name))
                    {
                        if (heartbeat_type == HeartbeatType.ServiceCheck)
                        {
                            client.SetHeartbeatForServiceCheck(sid, process_name);
                        }
                        else
                        {
                            client.SetHeartbeatForProcessCheck(sid, process_name);
                        }
                    }
                    else
                    {
                        readyForRequest = false;
                    }
                }

                if (readyForRequest)
                {
                    // Blocks until the request completes, then takes the client's ReturnCode as
                    // the process exit code.
                    client.CallIntegrator().Wait();
                    ret = (int)client.ReturnCode;
                }
                else
                {
                    BALog.Log("Error: not possible to make request for type - " + heartbeat_type.ToString() + " because some fields are missing...");
                }
            } else {
                BALog.Log("Missing information, closing...");
            }

            // Logged on every path, with -1 when no request was made.
            BALog.Log("Closing with return code - " + ret.ToString());

            return ret;
        }
    }
}
