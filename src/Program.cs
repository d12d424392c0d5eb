/*
 * Entry point that turns command-line arguments into download items, two at a time. It opens the
 * update window with a cache folder under the temp path, then runs the message loop only while
 * that window is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DiiBookUpdate
{
	static class Program
	{
		/// <summary>
		/// 参数成对给出: 下载地址 文件版本
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			List<DownloadItem> downloadList = new List<DownloadItem>();
			// Arguments are read as url and version pairs, so with five arguments, items come from
			// 0–1 and 2–3, and the fifth is ignored because 5 < 5 fails.
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				downloadList.Add(new DownloadItem(args[i], args[i + 1]));
			}

			FormUpdate form = new FormUpdate();
			form.Show(downloadList, Path.Combine(Path.GetTempPath(), "DiiBookUpdate"));

			// 缓存目录创建失败时 Show 已关闭窗口
			if (!form.IsDisposed)
			{
				Application.Run(form);
			}
		}
	}
}
