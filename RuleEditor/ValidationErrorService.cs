/*
 * Shows the workflow designer's validation errors in a ListBox supplied at construction. Each
 * report replaces the list's contents with one line per error, prefixed by the property name when
 * the error has one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Validation;


namespace RuleEditor
{
      public class ValidationErrorService : IValidationErrorService
      {
            private ListBox _listBox;

            public ValidationErrorService(ListBox listBox)
            {
                  _listBox = listBox;
            }

            /// <summary>
            /// Implemented explicitly, so it is reachable only through IValidationErrorService. An
            /// empty error list just clears the box. For example, property "Condition" with message
            /// "Value required" shows as "Condition: Value required".
            /// </summary>
            void IValidationErrorService.ShowValidationErrors(IList<ValidationErrorInfo> errors)
            {
                  _listBox.Items.Clear();

                  foreach (ValidationErrorInfo error in errors)
                  {
                        if (String.IsNullOrEmpty(error.PropertyName))
                        {
                              _listBox.Items.Add(error.Message);
                        }
                        else
                        {
                              _listBox.Items.Add(String.Format("{0}: {1}", error.PropertyName, error.Message));
                        }
                  }
            }
      }
}
