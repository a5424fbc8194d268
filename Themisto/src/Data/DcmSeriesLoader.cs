/*
 * Loads DICOM files into a DcmDataManager on a background task. The files come either from every
 * file directly inside a folder or from the image files that a DICOMDIR index references. Both
 * entry points reset Status and ErrorString, then start a task that moves Status from Loading to
 * Done, to None on cancel, or to Error, and they can wait for that task to finish. Both hand their
 * file list to Load(IEnumerable<string>). It adds each file to the manager, raises
 * LoadingStatusChangeHandle after each one, and on cancel removes the series it added. Cancel only
 * sets a flag that these loops check between steps.
 */
using Themisto.Common;
using Themisto.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Themisto.Data
{
	public class DcmSeriesLoader
	{
		#region Field

		/// <summary>
		/// Receives the number of files processed so far and the total; it is raised once with zero
		/// before the loop and once after every file.
		/// </summary>
		public delegate void LoadingStatusChange(int complate, int total);
		public event LoadingStatusChange LoadingStatusChangeHandle;
		public enum State
		{
			None,
			Loading,
			Done,
			Error,
			/// <summary>
			/// Failed shares Error's value, so the two compare equal.
			/// </summary>
			Failed = Error,
		}

		private DcmDataManager manager;
		/// <summary>
		/// Set by Cancel and checked by both task bodies and by the per-file loop; it is only
		/// tested between files, so a file already being parsed is finished first.
		/// </summary>
		private bool bCancel = false;

		public int FileCount
		{
			get;
			private set;
		}

		public int LoadedCount
		{
			get;
			private set;
		}

		public bool IsBlocking
		{
			get;
			protected set;
		}

		public State Status
		{
			get;
			protected set;
		}

		public string ErrorString
		{
			get;
			protected set;
		}
		#endregion

		#region .ctor
		public DcmSeriesLoader(DcmDataManager manager)
		{
			this.manager = manager;

			FileCount = 0;
			LoadedCount = 0;
			Status = State.None;
			ErrorString = string.Empty;
		}
		#endregion

		#region Abort

		public void Cancel()
		{
			bCancel = true;
		}
		#endregion

		#region Load (folder)

		/// <summary>
		/// Reads the DICOMDIR at path, collects the referenced file of every IMAGE record under
		/// each SERIES record, and loads them; ErrorString gets the DcmException message, or its
		/// inner message when that is empty.
		/// </summary>
		public void Load_DICOMDIR(string path, bool isBlocking)
		{
			Status = State.None;
			ErrorString = string.Empty;
			IsBlocking = isBlocking;

			Task task = Task.Factory.StartNew(() =>
			{
				Status = State.Loading;
				try
				{
					// The trailing separator makes the Uri a directory, so relative file IDs
					// combine beneath it instead of replacing its last segment.
					Uri baseUri = new Uri(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
					List<string> files = new List<string>();

					// Load DCMDIR
					DcmDIR dir = new DcmDIR(path);

					DcmDIR.DirItem[] series = dir.GetItems(DcmDIR.eDirectroyRecordType.SERIES);
					if (bCancel)
					{
						Status = State.None;
						return; // canceled
					}

					foreach (var item in series)
					{
						foreach (var child in item)
						{
							if (child.RecordType == DcmDIR.eDirectroyRecordType.IMAGE)
							{
								Data.DataElement file = child[4, 0x1500]; // ReferencedFile
								if (file != null)
								{
									// File IDs use backslash separators; they are mapped to the
									// platform separator before being resolved against the
									// DICOMDIR folder.
									Uri uri = new Uri(baseUri, file.GetString().Replace('\\', Path.DirectorySeparatorChar));
									// References that resolve outside the DICOMDIR folder, for
									// example through "..", are dropped.
									if (baseUri.IsBaseOf(uri))
									{
										files.Add(uri.LocalPath);
									}
								}
							}
						}
					}

					Load(files);
					Status = bCancel ? State.None : State.Done;
				}
				catch (DcmException dex)
				{
					Status = State.Error;
					if (!string.IsNullOrEmpty(dex.Message))
					{
						ErrorString = dex.Message;
					}
					else if (dex.InnerException != null)
					{
						ErrorString = dex.InnerException.Message;
					}
				}
				catch (Exception ex)
				{
					Status = State.Error;
					ErrorString = ex.Message;
					// Only non-DcmException errors leave the task; with isBlocking true, Wait
					// rethrows them wrapped in an AggregateException.
					throw;
				}
			});

			// When not blocking, the method returns at once and callers poll Status, LoadedCount
			// and FileCount.
			if (IsBlocking)
			{
				task.Wait();
			}
		}

		/// <summary>
		/// Loads only the files directly inside folder; subfolders are not searched.
		/// </summary>
		public void Load(string folder, bool isBlocking)
		{
			Status = State.None;
			ErrorString = string.Empty;
			IsBlocking = isBlocking;
			LoadedCount = 0;

			Task task = Task.Factory.StartNew(() =>
			{
				Status = State.Loading;
				try
				{
					// ファイルを列挙
					string[] files = Directory.GetFiles(folder);
					if (bCancel)
					{
						Status = State.None;
						return; // canceled
					}

					Load(files);

					Status = bCancel ? State.None : State.Done;
				}
				catch (DcmException dex)
				{
					Status = State.Error;
					if (!string.IsNullOrEmpty(dex.Message))
					{
						ErrorString = dex.Message;
					}
					else if (dex.InnerException != null)
					{
						ErrorString = dex.InnerException.Message;
					}
				}
				catch (Exception ex)
				{
					Status = State.Error;
					ErrorString = ex.Message;
					throw;
				}
			});

			if (IsBlocking)
			{
				task.Wait();
			}
		}

		/// <summary>
		/// Runs synchronously on the calling thread. The sequence is enumerated twice, once by
		/// Count and once by the loop, so it must yield the same items both times.
		/// </summary>
		public void Load(IEnumerable<string> files)
		{
			LoadedCount = 0;
			FileCount = files.Count();

			if (LoadingStatusChangeHandle != null)
			{
				LoadingStatusChangeHandle(LoadedCount, FileCount);
			}

			List<DcmSeries> newSeries = new List<DcmSeries>();
			foreach (var path in files)
			{
				if (bCancel)
				{
					break;
				}

				try
				{
					// DCMDIR
					if (DcmDIR.IsDICOMDIR(path))
					{
						// A DICOMDIR in the list is loaded blocking, so its referenced files are
						// added before the loop moves on.
						Load_DICOMDIR(path, true);
					}
					else
					{
						// DCMファイル
						DcmFile file = new DcmFile(path);
						DcmSeries series = manager.Add(file);
						if (series != null)
						{
							// New series are remembered so that a cancel can remove them again.
							newSeries.Add(series);
						}
					}
				}
				catch (DcmException dex)
				{
					if (dex.Error == ErrorCode.GeneralException)
					{
						throw dex; // 先に進める意味がないのでThrowで抜ける
					}
					// 他の原因はDICOMファイルではないのでここでは無視する
				}

				// Files rejected with a non-general DcmException still count toward LoadedCount,
				// so progress reaches FileCount.
				++LoadedCount;

				if (LoadingStatusChangeHandle != null)
				{
					LoadingStatusChangeHandle(LoadedCount, FileCount);
				}
			}

			// On cancel, every series added in this call is removed; otherwise every series held
			// by the manager is sorted, not only the new ones.
			if (bCancel)
			{
				foreach (var series in newSeries)
				{
					manager.Remove(series);
				}
			}
			else
			{
				foreach (var series in manager)
				{
					series.Sort();
				}
			}
		}
		#endregion
	}
}
