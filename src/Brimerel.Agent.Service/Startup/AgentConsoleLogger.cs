/*
 * Writes one progress notification to the console as a single padded line, colored by its notify
 * level, with the full exception text appended when one is attached. The method's shape matches
 * ProgressNotifier.NotifyEvent, and the earlier console color is put back after writing.
 */
using System;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Startup
{
    public class AgentConsoleLogger
    {
        public static void LogProgressToConsole(NotifyItem notifyItem, ProgressNotifyColor notifyColor)
        {
            // The enum name becomes, for example, "/Warning/ " (10 chars), which is padded to 11
            // below; longer names such as "/Info_Highlight/ " (17 chars) are not cut, so the
            // message column shifts right.
            string colorWord = $"/{notifyColor}/ ";

            string message = $"{"[" + notifyItem.EventSource + "]",-16} {colorWord,-11}{notifyItem.Message}";
            if (notifyItem.Exception != null)
            {
                message += "\n===\n" + notifyItem.Exception.ToString() + "\n===\n";
            }
            // Saved so that the color chosen by the switch applies only to this line and later
            // console output keeps its color.
            var previousColor = Console.ForegroundColor;
            switch (notifyColor)
            {
                case ProgressNotifyColor.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case ProgressNotifyColor.Warning:
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    break;
                case ProgressNotifyColor.Verbose:
                    Console.ForegroundColor = ConsoleColor.DarkCyan;
                    break;
                case ProgressNotifyColor.Info_Highlight:
                    Console.ForegroundColor = ConsoleColor.Blue;
                    break;
                // LogOnly and Info_Silent are still written, just in gray.
                case ProgressNotifyColor.LogOnly:
                case ProgressNotifyColor.Info_Silent:
                    Console.ForegroundColor = ConsoleColor.Gray;
                    break;
                case ProgressNotifyColor.Info:
                default:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
            }
            Console.WriteLine(message ?? "");
            Console.ForegroundColor = previousColor;
        }
    }
}
