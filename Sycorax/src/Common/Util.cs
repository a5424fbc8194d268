/*
 * Shared helpers for the WPF user interface: message boxes with fixed icons and button sets, a
 * design-mode check, a delimiter join over strings, loading .cur cursors from embedded resources,
 * the list of DICOM element groups offered for selection, frozen solid brushes made from color
 * text, and a forced full garbage collection that logs memory before and after.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Media;
using System.Collections.Generic;
using System.Text;

namespace Sycorax.Common
{
	public static class Util
	{
		public static void ErrorMessage(string msg)
		{
			MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		public static void ExclamationMessage(string msg)
		{
			MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		public static void InfomationMessage(string title, string msg)
		{
			MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		public static MessageBoxResult QuestionMessage(string msg)
		{
			return MessageBox.Show(msg, "Question", MessageBoxButton.OKCancel, MessageBoxImage.Question);
		}

		public static bool IsDesignMode()
		{
			// The designer changes the default value in this property's metadata to true, so
			// reading that default for DependencyObject tells whether the code runs inside the
			// designer.
			return (bool)System.ComponentModel.DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
		}

		//----------------------------------------------------------------------
		#region string
		public static string Append(this IEnumerable<string> values, string delimiter)
		{
			// Example: {"a", null, "b"} with "," gives "a,,b"; a null entry becomes empty, a null
			// delimiter joins with nothing, and an empty sequence gives "".
			if (delimiter == null) { delimiter = string.Empty; }

			var sb = new StringBuilder();
			if (values.Any())
			{
				foreach (string value in values)
				{
					sb.Append(value ?? string.Empty);
					sb.Append(delimiter);
				}

				if (!string.IsNullOrEmpty(delimiter))
				{
					// Every value is followed by the delimiter, so the last one is cut off here.
					sb.Remove(sb.Length - delimiter.Length, delimiter.Length);
				}
			}

			return sb.ToString();
		}
		#endregion

		//----------------------------------------------------------------------
		public static Cursor GetCursor(string name)
		{
			try
			{
				string path = string.Format("Sycorax.Cursors.{0}.cur", name);
				Assembly asm = Assembly.GetExecutingAssembly();
				// A missing resource or any error while reading it ends in the catch, which writes
				// the message to the console and returns null, so callers must handle a null
				// cursor.
				return new Cursor(asm.GetManifestResourceStream(path));
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return null;
			}
		}

		public static List<KeyValuePair<string, ushort?>> GetElementSelectorList()
		{
			const string NamFmt = "{0} (0x{1:X4})";

			// The first entry, "All", has no group number; each of the others pairs a label such
			// as "Patient (0x0010)" with its group number.
			return new List<KeyValuePair<string, ushort?>>
			{
				new KeyValuePair<string,ushort?>("All", null),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "File Meta Information", 0x0002), 0x0002),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Dictionary", 0x0004), 0x0004),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Study", 0x0008), 0x0008),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Patient", 0x0010), 0x0010),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Clinical Trial", 0x0012), 0x0012),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Acquisition System", 0x0018), 0x0018),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Image Meta", 0x0020), 0x0020),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Filter and Lens ", 0x0022), 0x0022),
				new KeyValuePair<string,ushort?>(string.Format(NamFmt, "Image", 0x0028), 0x0028),
			};

		}

		/// <summary>
		/// Frozen Solid Color Brushes
		/// http://msdn.microsoft.com/ja-jp/library/cc838144.aspx
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static Brush CreateSolidColorBrush(string str)
		{
			Color color = (Color)ColorConverter.ConvertFromString(str);
			Brush ret = new SolidColorBrush(color);
			// Freezing makes the brush unchangeable and usable from threads other than the one
			// that created it.
			ret.Freeze();
			return ret;
		}

		public static void ForceGarbageCollection()
		{
			Console.WriteLine("---- BEFORE GC {0}", GC.GetTotalMemory(true));
			// Collecting, waiting for finalizers and then collecting again also frees objects kept
			// alive until their finalizers ran; GetTotalMemory(true) itself collects before it
			// measures.
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			GC.WaitForPendingFinalizers();
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			Console.WriteLine("---- AFTER GC {0}", GC.GetTotalMemory(true));
		}

	}
}
