using CommandLine;

namespace Elratra
{
    /// <summary>
    /// Command line of App.Main; with none of these it serves the web console.
    /// </summary>
    public class ElratraOptions
    {
        [Option("version", Required = false, HelpText = "Print the version and exit.")]
        public bool Version { get; set; }

        [Option("init", Required = false, HelpText = "Write the built-in licence on a new installation, create the database and exit.")]
        public bool Init { get; set; }

        [Option("update", Required = false, HelpText = "Migrate the database and exit.")]
        public bool Update { get; set; }
    }
}
