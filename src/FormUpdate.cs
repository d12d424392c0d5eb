/*
 * Downloads a list of update files one at a time into a cache folder, then copies them over the
 * program's files. Show stores the list and folder, creates the WebClient and calls DownloadFiles.
 * DownloadFiles starts the first unfinished item and returns. The completion handler renames that
 * item's .tmp file and calls DownloadFiles again, so downloads chain until none remain. MoveFile
 * then asks the user, ends the DiiBook process, copies the files into the startup folder, deletes
 * the cache and starts diibook.exe if it is present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DiiBookUpdate
{
	public partial class FormUpdate : Form
	{
		private WebClient _client;
		private string _saveFolder;
		/// <summary>
		/// Completed downloads are matched back to these items by GetHashCode.
		/// </summary>
		private List<DownloadItem> _downloadList;

		internal FormUpdate()
		{
			this.InitializeComponent();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// Cancelling makes the completion handler see Cancelled and return without starting
			// another download.
			_client.CancelAsync();
			_client.Dispose();
		}

		private void _client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			this.progressBar1.Value = e.ProgressPercentage;
		}

		private void _client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Cancelled)
			{
				return;
			}

			if (e.Error == null)
			{
				try
				{
					foreach (DownloadItem item in _downloadList)
					{
						// UserState is the hash that DownloadFiles passed with this download,
						// which identifies the item it belongs to.
						int itemHash = (int)e.UserState;
						if (item.GetHashCode() == itemHash)
						{
							// This is the name DownloadFiles wrote to: a link ending in /b.dll was
							// saved as b.dll.tmp in the cache folder.
							string fileLocalName = Path.Combine(_saveFolder, Path.GetFileName(item.DownloadLink) + ".tmp");

							FileInfo fileInfo = new FileInfo(fileLocalName);

							// Setting LocalFile is what lets IsFinish skip this item on the next
							// pass, once the file exists under its final name.
							item.LocalFile = Path.Combine(_saveFolder, Path.GetFileName(item.DownloadLink));

							// 已有重名文件
							if (File.Exists(item.LocalFile))
							{
								// If the user cancels the delete, the file remains and MoveTo
								// throws. The catch below handles it, which ends the download
								// chain.
								DeleteFile(item.LocalFile);
							}

							// 重命名
							fileInfo.MoveTo(item.LocalFile);

							break;
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Exception(LogTypes.Update, ex);
					MessageBox.Show(this, ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}
			else
			{
				// A failed download stops the chain here, because DownloadFiles is not called
				// again.
				this.labelState.Text = e.Error.Message;
				MessageBox.Show("更新失败", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			} 

			DownloadFiles();
		}

		private void DeleteFile(string file)
		{
			DialogResult result = DialogResult.Retry;

			while (result == DialogResult.Retry)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception exc)
				{
					WriteLog(string.Format("delete file error {0}", file), exc);
					result = MessageBox.Show(this, "删除文件出错!请确认文件未被其它程序使用.", "删除文件", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question);
					continue;
				}

				break;
			}
		}

		private void DownloadFiles()
		{
			// i is the item's position in the list, so the third of five items shows 3/5 even when
			// earlier items were already finished.
			int i = 0; 
			foreach (DownloadItem item in _downloadList)
			{
				i++;
				if (!item.IsFinish)
				{
					string downloadLink = item.DownloadLink;
					string fileLocal = Path.Combine(_saveFolder, Path.GetFileName(downloadLink) + ".tmp");

					this.linkLabel1.Text = downloadLink;
					this.labelState.Text = string.Format("下载{0}/{1}...", i, _downloadList.Count);

					Uri uri = new Uri(downloadLink, UriKind.Absolute);
					// Only one download is started per call. Its hash code travels as UserState so
					// the completion handler can find this item.
					_client.DownloadFileAsync(uri, fileLocal, item.GetHashCode());
					return;
				}
			}

			this.progressBar1.Value = 100;
			this.progressBar1.Refresh();

			// Runs the final step on the UI thread through Invoke, from a pool thread, rather than
			// directly inside this call.
			WaitCallback waitCallback = (object obj) =>
				{
					this.Invoke(new MethodInvoker(() =>
						{
							if (_downloadList.Count > 0)
							{
								this.MoveFile();
								return;
							}
							MessageBox.Show("没有文件需要更新");
						}));
				};
			ThreadPool.QueueUserWorkItem(waitCallback);
		}

		public void MoveFile()
		{
			// Answering No skips the update but still closes the form and exits the application.
			DialogResult msgResult = MessageBox.Show("下载完成,现在更新吗?", "提示更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			if (msgResult == DialogResult.Yes)
			{
				// 尝试关闭主程序
				while (!KillDiiBookProcess())
				{
					// Each retry calls KillDiiBookProcess again. Cancel returns without closing
					// the form.
					msgResult = MessageBox.Show("请先退出主程序,后重试", "错误", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					if (msgResult == DialogResult.Cancel)
					{
						return;
					}
				}

				// 可能需要释放上一个进程的资源
				Thread.Sleep(500);

				// 复制文件
				if (MoveFile(Application.StartupPath))
				{
					MessageBox.Show("更新成功!");
					try
					{
						// The cache is removed only after a successful copy. On failure it is
						// kept, so its path can be shown for manual replacement.
						Directory.Delete(_saveFolder, true);
					}
					catch (Exception ex)
					{
						WriteLog("when update success delete cachefolder " + this._saveFolder, ex);
					}

					// 打开DiiBook
					try
					{
						string diiBookAppFileName = Path.Combine(Application.StartupPath, "diibook.exe");
						if (File.Exists(diiBookAppFileName))
						{
							Process.Start(diiBookAppFileName);
						}
					}
					catch (Exception exc)
					{
						Logger.Error(LogTypes.Update, exc.ToString());
					}
				}
				else
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("更新文件出错");
					sb.AppendLine("");
					sb.AppendLine("可手动更新");
					sb.AppendLine(this._saveFolder);
					sb.AppendLine("替换 DiiBook 程序的文件");
					MessageBox.Show(sb.ToString(), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			this.Close();

			// 退出更新程序
			Application.Exit();
		}

		private bool MoveFile(string targetFolder)
		{
			try
			{
				// Copying stops at the first failure and the method returns false. Files already
				// copied stay in place.
				foreach (DownloadItem item in _downloadList)
				{
					string fileName = Path.GetFileName(item.LocalFile);
					string targetFile = Path.Combine(targetFolder, fileName);

					if (!MoveFile(item.LocalFile, targetFile))
					{
						return false;
					}
				}
				return true;
			}
			catch (Exception exc)
			{
				WriteLog(string.Format("Move file error targetfolder {0}", targetFolder), exc);
				return false;
			}
		}

		private static bool MoveFile(string sourceFile, string targetFile)
		{
			try
			{
				File.Copy(sourceFile, targetFile, true);
				return true;
			}
			catch (Exception exc)
			{
				WriteLog(string.Format("source file {0}, targetfile {1}", sourceFile, targetFile), exc);
				return false;
			}
		}

		private static bool KillDiiBookProcess()
		{
			try
			{
				// If more than one process matches, the user must close the extras and retry.
				// Exactly one match is killed, and no match counts as success.
				Process[] processes = Process.GetProcessesByName("DiiBook");
				// 关闭前一个进程
				while (processes.Length > 1)
				{
					DialogResult result = MessageBox.Show("系统当前有多个 diibook.exe 在运行,请关闭其它再试(保留一个)", "警告", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
					if (result == DialogResult.Cancel)
					{
						return false;
					}
					processes = Process.GetProcessesByName("diibook");
				}

				if (processes.Length == 1)
				{
					processes[0].Kill();
				}
				return true;
			}
			catch (Exception exc)
			{
				WriteLog("kill process ", exc);
				return false;
			}
		}

		private void buttonCanel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Each failure type gets its own message. A false result makes Show close the form before
		/// any download starts.
		/// </summary>
		private static bool CreateFolder(string folder)
		{
			try
			{
				Directory.CreateDirectory(folder);
				return true;
			}
			catch (NotSupportedException nse)
			{
				WriteLog("create folder ", nse);
				string s = "不支持此操作" + Environment.NewLine + nse.Message;
				MessageBox.Show(s, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			catch (PathTooLongException ptle)
			{
				WriteLog("create folder ", ptle);
				string s = "路径过长" + Environment.NewLine + ptle.Message;
				MessageBox.Show(s, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			catch (UnauthorizedAccessException uae)
			{
				WriteLog("create folder ", uae);
				string s = "无权访问" + Environment.NewLine + uae.Message;
				MessageBox.Show(s, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			catch (Exception ex)
			{
				WriteLog("create folder ", ex);
				string s = "未知错误" + Environment.NewLine + ex.Message;
				EventLog.WriteEntry("Application", ex.ToString(), EventLogEntryType.Error);
				MessageBox.Show(s, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}

		/// <summary>
		/// An empty txt logs only the exception. Otherwise txt is prepended to the exception text
		/// with no separator.
		/// </summary>
		private static void WriteLog(string txt, Exception ex)
		{
			if (string.IsNullOrEmpty(txt))
			{
				Logger.Error(LogTypes.Update, ex.ToString());
			}
			else
			{
				Logger.Error(LogTypes.Update, txt + ex);
			}
		}

		private void buttonMinSize_Click(object sender, EventArgs e)
		{
			this.Hide();
			this.notifyIcon1.Visible = true;
		}

		private void notifyIcon1_Click(object sender, EventArgs e)
		{
			this.Show();
			this.notifyIcon1.Visible = false;
		}

		/// <summary>
		/// Hides Form.Show. The cache folder must exist before downloads start, and the client is
		/// created only after the form is shown.
		/// </summary>
		internal void Show(List<DownloadItem> downloadList, string saveFolder)
		{ 		
			_downloadList = downloadList;
			_saveFolder = saveFolder;

			if (!Directory.Exists(_saveFolder))
			{
				if (!CreateFolder(_saveFolder))
				{
					Close();
					return;
				}
			}

			base.Show();

			this._client = new WebClient();
			this._client.DownloadFileCompleted += new AsyncCompletedEventHandler(_client_DownloadFileCompleted);
			this._client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(_client_DownloadProgressChanged);
			DownloadFiles();
		}
	}
}
