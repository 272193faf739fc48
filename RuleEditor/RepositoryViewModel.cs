/*
 * Builds a display tree of view models over a rule repository. Reference assemblies and templates
 * each sit under a fixed category node, and rules with an empty Category sit at the root. Other
 * rules go under top-level category nodes named after the first segment of their Category path.
 * Children assembles the visible root nodes from the four Show flags, sorting rules and categories
 * by name. AddItem and RemoveItem keep these lists in step with repository changes. A categorised
 * rule is placed by walking its path segments, creating and sorting missing category nodes on the
 * way.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Enigma.RulesEngine;
using System.IO;

namespace RuleEditor
{
    public class RepositoryViewModel
    {
        public bool ShowExecutionPlan { get; set; }

        public bool ShowReferenceAssemblies { get; set; }

        public bool ShowRuleTemplates { get; set; }

        public bool ShowRules { get; set; }

        /// <summary>
        /// Holds only top-level categories; deeper levels live in each node's Categories list.
        /// </summary>
        private List<RepositoryItemViewModel> _categories = new List<RepositoryItemViewModel>();
        private List<RepositoryItemViewModel> _rules = new List<RepositoryItemViewModel>();
        private RepositoryItemViewModel _referenceAssemblyCategory = new RepositoryItemViewModel("Assemblies");
        private RepositoryItemViewModel _templateCategory = new RepositoryItemViewModel("Templates");

        /// <summary>
        /// ListRules is called once. Its result feeds both passes below and is handed whole to each
        /// top-level category node.
        /// </summary>
        public RepositoryViewModel(IRuleRepository repository)
        {
            var ruleList = repository.ListRules();
            var foundRuleCategories = new List<string>();
            foreach (RepositoryItem referenceAssembly in repository.ListByType(RepositoryItemType.ReferenceAssembly))
            {
                _referenceAssemblyCategory.AddItem(new RepositoryItemViewModel(referenceAssembly));
            }
            foreach (RepositoryItem ruleTemplate in repository.ListByType(RepositoryItemType.RuleTemplate))
            {
                _templateCategory.AddItem(new RepositoryItemViewModel(ruleTemplate));
            }
            foreach (RepositoryItem rule in ruleList)
            {
                // Only the empty string marks a rule as uncategorised.
                if (rule.Category == "")
                {
                    _rules.Add(new RepositoryItemViewModel(rule));
                }
            }
            
            //find all the top level categories
            foreach (RepositoryItem item in ruleList)
            {
                if (item.Category == "")
                {
                    continue;
                }

                // With '\' as separator, "Pricing\Discounts" yields "Pricing". Contains is
                // case-sensitive, so "Pricing" and "pricing" become two separate nodes.
                var category = item.Category.Split(Path.DirectorySeparatorChar)[0];
                if (!foundRuleCategories.Contains(category))
                {
                    foundRuleCategories.Add(category);
                }
            }

            //now create and store top-level category view models
            foreach (var foundRuleCategory in foundRuleCategories)
            {
                _categories.Add(new RepositoryItemViewModel(foundRuleCategory, null, ruleList));
            }
        }
        
        public ReadOnlyCollection<RepositoryItemViewModel> Children()
        {
            var childItems = new List<RepositoryItemViewModel>();

            // The stored lists are re-sorted in place on every call, using culture-sensitive
            // String.Compare.
            _rules.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y) { return String.Compare(x.Name, y.Name); });
            _categories.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y) { return String.Compare(x.Name, y.Name); });

            // Root order is fixed: assemblies, templates, execution plan, uncategorised rules,
            // then categories. The assembly and template nodes are left out while they have no
            // children.
            if(ShowReferenceAssemblies && _referenceAssemblyCategory.Children.Count > 0)
            {
                childItems.Add(_referenceAssemblyCategory);
            }
            if (ShowRuleTemplates && _templateCategory.Children.Count > 0)
            {
                childItems.Add(_templateCategory);
            }
            if (ShowExecutionPlan)
            {
                childItems.Add(new RepositoryItemViewModel(new RepositoryItem { Type = RepositoryItemType.ExecutionPlan }));
            }
            if (ShowRules)
            {
                childItems.AddRange(_rules);
                childItems.AddRange(_categories);
            }

            return new ReadOnlyCollection<RepositoryItemViewModel>(childItems);
        }

        /// <summary>
        /// Uncategorised rules and top-level categories found here return at once. Removing inside
        /// the foreach is followed directly by return, so the enumeration never continues after the
        /// list changes. Templates, reference assemblies and unmatched items fall through to the
        /// category search below.
        /// </summary>
        public void RemoveItem(RepositoryItemViewModel item)
        {
            if (item.Type == ItemType.RuleTemplate)
            {
                _templateCategory.RemoveItem(item);
            }
            if (item.Type == ItemType.Rule)
            {
                foreach (var rule in _rules)
                {
                    if (item.Equals(rule))
                    {
                        _rules.Remove(rule);
                        return;
                    }
                }
            }
            if (item.Type == ItemType.Category)
            {
                foreach (var category in _categories)
                {
                    if (item.Equals(category))
                    {
                        _categories.Remove(category);
                        return;
                    }
                }
            }
            if (item.Type == ItemType.ReferenceAssembly)
            {
                _referenceAssemblyCategory.RemoveItem(item);
            }

            foreach (var category in _categories)
            {
                if (category.RemoveItem(item))
                {
                    // A top-level category left with no children is dropped. The loop returns
                    // right after, so the modified list is not enumerated further.
                    if (category.Children.Count == 0)
                    {
                        _categories.Remove(category);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Only templates, reference assemblies and rules are accepted; any other type throws. The
        /// new view model is returned to the caller.
        /// </summary>
        public RepositoryItemViewModel AddItem(RepositoryItem item)
        {
            RepositoryItemViewModel newItem;
            if (item.Type == RepositoryItemType.RuleTemplate)
            {
                newItem = new RepositoryItemViewModel(item);
                _templateCategory.AddItem(newItem);
            }
            else if (item.Type == RepositoryItemType.ReferenceAssembly)
            {
                newItem = new RepositoryItemViewModel(item);
                _referenceAssemblyCategory.AddItem(newItem);
            }
            else if (item.Type == RepositoryItemType.Rule)
            {
                if (item.Category == "")
                {
                    newItem = new RepositoryItemViewModel(item);
                    _rules.Add(newItem);
                    _rules.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y) {
                        return String.Compare(x.Name, y.Name);
                    });
                }
                else
                {
                    // A Category such as "A\B" becomes the segments ["A", "B"], matched from the
                    // top-level list down.
                    newItem = AddRule(item.Category.Split(Path.DirectorySeparatorChar), _categories, item, null);
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot add this ItemType to the RepositoryItemViewModel");
            }

            return newItem;
        }

        /// <summary>
        /// Walks one path segment per level. When a sibling's name matches the first segment, the
        /// rule is added there if it is the last segment; otherwise the method recurses into that
        /// sibling's Categories with the rest. When no sibling matches, the category is created,
        /// the siblings are re-sorted, and the same call is repeated so it now finds it. For "A\B"
        /// with neither present: create A, find A, recurse with ["B"], create B under A, find B,
        /// add the rule. Name matching is case-sensitive.
        /// </summary>
        private RepositoryItemViewModel AddRule(string[] ruleCategories, List<RepositoryItemViewModel> categories, RepositoryItem rule, RepositoryItemViewModel parent)
        {
            foreach (var category in categories)
            {
                if (category.Name == ruleCategories[0])
                {
                    if (ruleCategories.Length == 1)
                    {
                        //the rule is already sorted, there is no reason to sort it again
                        return category.AddItem(rule);
                    }
                    else
                    {
                        var remainingRuleCategories = new List<string>(ruleCategories);
                        remainingRuleCategories.RemoveAt(0);
                        return AddRule(remainingRuleCategories.ToArray(), category.Categories, rule, category);
                    }
                }
            }

            var newCategory = new RepositoryItemViewModel(ruleCategories[0], parent, new List<RepositoryItem>());
            categories.Add(newCategory);
            categories.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
                {
                    return String.Compare(x.Name, y.Name);
                });
            return AddRule(ruleCategories, categories, rule, parent);
        }
    }

}
