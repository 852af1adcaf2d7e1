using System.Collections.Generic;
using Siemens.Engineering.Compiler;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Turns a compiler result into lines of one level, such as "Error: PLC_1 > Main > description",
    /// and remembers whether the messages it read held an error.
    /// </summary>
    public class CompilerHelper
    {
        private bool _compileFailed;

        /// <summary>
        /// Lines for the level ("Error", "Warning", "Information", "Success" or "All"); the line
        /// telling that compiling finished is kept at every level.
        /// </summary>
        public List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            var lines = new List<string>();
            string messagePath = string.Empty;
            foreach (CompilerResultMessage message in compilerResult.Messages)
            {
                // A message without a path takes the path of the one before it.
                if (!string.IsNullOrWhiteSpace(message.Path))
                {
                    messagePath = message.Path + " > ";
                }
                Collect(message, messagePath, logLevel, lines);
            }
            return lines;
        }

        public bool IsCompileFailed()
        {
            return _compileFailed;
        }

        private void Collect(CompilerResultMessage message, string messagePath, string logLevel, List<string> lines)
        {
            // Only leaves have a description; the others carry the path of their children.
            if (!string.IsNullOrWhiteSpace(message.Description))
            {
                _compileFailed |= message.State == CompilerResultState.Error;
                if (logLevel == "All" || logLevel == message.State.ToString() || message.Description.Contains("Compiling finished"))
                {
                    lines.Add(message.State + ": " + messagePath + message.Description);
                }
                return;
            }
            foreach (CompilerResultMessage child in message.Messages)
            {
                Collect(child, string.IsNullOrWhiteSpace(child.Path) ? messagePath : messagePath + child.Path + " > ", logLevel, lines);
            }
        }
    }
}
