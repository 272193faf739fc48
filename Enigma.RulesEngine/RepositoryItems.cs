/*
 * One repository entry: its kind, its name, and for rules a category that both repositories map to
 * a folder.
 */
using System;

namespace Enigma.RulesEngine
{
    public enum RepositoryItemType
    {
        Rule,
        RuleTemplate,
        ExecutionPlan,
        ReferenceAssembly
    }

   
    public class RepositoryItem
    {
        public RepositoryItemType Type { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
    }
}
