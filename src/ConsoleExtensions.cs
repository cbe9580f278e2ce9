/*
 * Writes coloured text segments at a fixed cursor position, holding one lock so that concurrent
 * writers cannot interleave their cursor moves and colour changes.
 */
using System;

using static System.Console;

using McMaster.Extensions.CommandLineUtils;

namespace AzureGrok
{
    public static class ConsoleExtensions
    {
        public static void Write(this IConsole console, int left, int top, params (ConsoleColor, string)[] parts)
        {
            lock(syncObj)
            {
                SetCursorPosition(left, top);
                foreach (var part in parts)
                {
                    console.ForegroundColor = part.Item1;
                    console.Write(part.Item2);
                }
            }
        }

        /// <summary>
        /// Static lock shared by every caller of Write.
        /// </summary>
        private static object syncObj = new object();
    }
}
