/*
 * When the MethodName attached property changes on a DataGrid, a handler is built for that grid.
 * On a double-click of a selected row, it calls the public method with that name on the grid's
 * DataContext by reflection. Rows get the click handler as they load and lose it as they unload,
 * so only rows that are currently loaded carry it.
 */
using System;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sycorax.Common
{
    public sealed class RowDoubleClickHandler : FrameworkElement
    {
        public static readonly DependencyProperty MethodNameProperty =
            DependencyProperty.RegisterAttached("MethodName", typeof(string), typeof(RowDoubleClickHandler), new PropertyMetadata
                (new PropertyChangedCallback
                (
                  (DependencyObject o, DependencyPropertyChangedEventArgs e) =>
                  {
                      DataGrid dataGrid = o as DataGrid;
                      // Every change of the property builds another handler, so setting it twice
                      // makes one double-click call the method twice.
                      if (dataGrid != null)
                          new RowDoubleClickHandler(dataGrid);
                  }
                )));

        public RowDoubleClickHandler(DataGrid dataGrid)
        {
            MouseButtonEventHandler handler =
                delegate (object sender, MouseButtonEventArgs args)
                {
                    DataGridRow clickedRow = sender as DataGridRow;
                    // A double-click on a row that isn't selected does nothing.
                    if (clickedRow != null && clickedRow.IsSelected)
                    {
                        string methodName = GetMethodName(dataGrid);

                        Type type = dataGrid.DataContext.GetType();
                        // GetMethod finds public methods only. Invoke passes null for the
                        // arguments, so the method must take none, and DataContext must not be
                        // null.
                        MethodInfo mi = type.GetMethod(methodName);
                        if (mi == null)
                            throw new MissingMethodException(methodName);
                        mi.Invoke(dataGrid.DataContext, null);                        
                    }
                };

            dataGrid.LoadingRow += delegate (object s, DataGridRowEventArgs e)
            {
                e.Row.MouseDoubleClick += handler;
            };
            dataGrid.UnloadingRow += delegate (object s, DataGridRowEventArgs e)
            {
                e.Row.MouseDoubleClick -= handler;
            };            
        }   // end of constructor

        public static string GetMethodName(DataGrid dataGrid)
        {
            return (string)dataGrid.GetValue(MethodNameProperty);
        }   // end of GetMethodName

        public static void SetMethodName(DataGrid dataGrid, string value)
        {
            dataGrid.SetValue(MethodNameProperty, value);
        }   // end of SetMethodName
    }   // end of RowDoubleClickHandler
}   // end of Sycorax.Common
