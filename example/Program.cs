using System;
using System.Collections.Generic;
using System.IO;

namespace Enigma.RulesEngine.Example
{
    /// <summary>
    /// Loads every rule of a filesystem repository, executes them with the inputs given as
    /// Name=Value arguments (integers) and prints each output as Name=Value. A first argument with
    /// no '=' names the repository folder; without one, example/repository is used.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "repository");
            Dictionary<string, object> inputs = new Dictionary<string, object>();

            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                if (split < 0)
                {
                    folder = arg;
                }
                else
                {
                    inputs.Add(arg.Substring(0, split), int.Parse(arg.Substring(split + 1)));
                }
            }

            RuleSet ruleSet = new RuleSet(new FilesystemRuleRepository(Path.GetFullPath(folder)));
            ruleSet.LoadRules();

            foreach (KeyValuePair<string, object> output in ruleSet.Execute(inputs))
            {
                Console.WriteLine("{0}={1}", output.Key, output.Value);
            }
        }
    }
}
