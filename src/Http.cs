/*
 * Defines the http subcommand, whose Type makes the tunnel forward to plain http on localhost, and
 * which hands execution to the shared tunnel routine.
 */
using System;
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Hosting;

namespace AzureGrok
{
    [Command("http", Description = "http"), HelpOption]
    public class Http : TunnelCommand
    {
        public override string Type => "http";

        public Http(IHostApplicationLifetime applicationLifetime)
        {
            // The background colour is captured before the tunnel paints it black, and it is
            // restored once the host has stopped.
            var defaulColour = Console.BackgroundColor;
            applicationLifetime.ApplicationStopped.Register(() => {
                Console.BackgroundColor = defaulColour;
                Console.WriteLine("CTRL+C pressed");
                Console.Clear();
            });
        }
        private async Task OnExecuteAsync(IConsole console)
        {
            await CreateTunnel(console);
        }
    }
}
