/*
 * Defines the tls subcommand; its Type makes the tunnel forward to https on localhost, and
 * otherwise it behaves like the http command.
 */
using System;
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Hosting;

namespace AzureGrok
{
    [HelpOption, Command("tls", Description = "tlc")]
    public class tls : TunnelCommand
    {
        public tls(IHostApplicationLifetime applicationLifetime)
        {
            var defaulColour = Console.BackgroundColor;
            // Restores the background colour captured at construction after the host has stopped.
            applicationLifetime.ApplicationStopped.Register(() => {
                Console.BackgroundColor = defaulColour;
                Console.WriteLine("CTRL+C pressed");
                Console.Clear();
            });
        }

        public override string Type => "tls";

        private async Task OnExecuteAsync(IConsole console)
        {
            await CreateTunnel(console);
        }
    }
}
