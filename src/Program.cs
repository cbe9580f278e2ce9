/*
 * Builds a generic host with console logging and the physical console registered, then lets the
 * command-line library parse the arguments and run the http or tls subcommand.
 */
using System;
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AzureGrok
{
    [Command(Name = "azuregrok", Description = "tunnel local ports to public urls and inspec traffic"), HelpOption]
    [Subcommand(typeof(Http), typeof(tls))]
    class Program
    {
        private readonly ILogger<Program> _logger;

        public static async Task<int> Main(string[] args) => 
            await new HostBuilder()
                .ConfigureLogging((context, builder) => builder.AddConsole())
                .ConfigureServices((context, services) => services.AddSingleton(PhysicalConsole.Singleton))
                .RunCommandLineApplicationAsync<Program>(args);

        public Program(ILogger<Program> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs only when no subcommand is given: it prints help and returns exit code 1.
        /// </summary>
        private int OnExecute(CommandLineApplication app, IConsole console)
        {
            app.ShowHelp();
            return 1;
        }
    }


}
