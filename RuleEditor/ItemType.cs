/*
 * Lists five item kinds, numbered from 0 for ExecutionPlan through 4 for Category.
 */
namespace RuleEditor
{
      public enum ItemType
      {
            ExecutionPlan = 0,
            RuleTemplate = 1,
            Rule = 2,
            ReferenceAssembly = 3,
            Category = 4
      }
}
