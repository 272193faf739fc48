/*
 * Storage contract for rules, rule templates, the execution plan and reference assemblies, each
 * named by a RepositoryItem; the filesystem and zip repositories implement it, and RuleSet lists
 * rules and reads them and the plan through it.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Xaml;

namespace Enigma.RulesEngine
{
    public interface IRuleRepository
    {
        IEnumerable<RepositoryItem> ListRules();

        IEnumerable<RepositoryItem> ListRules(string category);

        IEnumerable<RepositoryItem> ListRules(string category, bool includeSubcategories);

        IEnumerable<RepositoryItem> ListByType(RepositoryItemType type);

        void AddItem(RepositoryItem item, Byte[] contents);

        void UpdateItem(RepositoryItem item, Byte[] contents);

        void DeleteItem(RepositoryItem item);

        void RenameItem(RepositoryItem origName, RepositoryItem newName);

        Byte[] GetContents(RepositoryItem item);

        Byte[][] GetContents(RepositoryItem[] items);
    }
}
