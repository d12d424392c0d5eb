/*
 * Tests that run the real Program.Main through reflection on one shared STA thread. The test
 * thread answers message boxes and clicks window controls. A local HttpListener serves each
 * "test-" path with the body "new " plus its name and returns 404 for other paths. It also records
 * every requested path in order. Tests then check the temp cache folder, the application folder,
 * running processes and the Logger's file. The tests run one at a time because they share those
 * folders and the single UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiiBookUpdate.Tests
{
	// 在 Xvfb 下运行 Program.Main, 由测试回答消息框; 文件由 127.0.0.1 上的 HttpListener 提供
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// The same path Program.Main passes to the window as its cache folder.
		/// </summary>
		static readonly string CacheFolder = Path.Combine(Path.GetTempPath(), "DiiBookUpdate");
		/// <summary>
		/// Updated files are copied here, and one test places a fake diibook.exe here.
		/// </summary>
		static readonly string AppFolder = Application.StartupPath;

		readonly HttpListener _server = new HttpListener();
		/// <summary>
		/// Request paths in arrival order, so a test can prove which files were fetched and which
		/// were not.
		/// </summary>
		readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
		readonly string _url;
		/// <summary>
		/// Set once Main returns or throws; _programError then holds any exception it threw.
		/// </summary>
		readonly ManualResetEvent _ended = new ManualResetEvent(false);
		Exception _programError;

		// Mono 的 WindowsFormsSynchronizationContext 只投递到最先建立控件的线程, 所以每次运行都在同一个 UI 线程上
		static readonly BlockingCollection<Action> UiThread = new BlockingCollection<Action>();

		/// <summary>
		/// A background thread takes queued actions and runs them one after another. Each test's
		/// Main, with its message loop, therefore runs on the same thread.
		/// </summary>
		static UpdaterTests()
		{
			Thread thread = new Thread(() => { foreach (Action run in UiThread.GetConsumingEnumerable()) run(); }) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public UpdaterTests()
		{
			// Binding to port 0 lets the OS choose a free port. The probe then stops so the
			// HttpListener can use that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			_url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
			probe.Stop();
			_server.Prefixes.Add(_url);
			_server.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			// Removes leftovers from an earlier test before this one starts.
			Clean();
		}

		public void Dispose()
		{
			// A failed test can leave the window's message loop running. That loop would block the
			// next Start on the shared UI thread, so it is told to exit here.
			Form open = Application.OpenForms.Cast<Form>().FirstOrDefault();
			if (open != null) open.Invoke(new MethodInvoker(Application.Exit));
			_server.Close();
			Clean();
		}

		static void Clean()
		{
			// One test puts a plain file at the cache path, so the path is cleared whether it
			// holds a file or a folder.
			if (File.Exists(CacheFolder)) File.Delete(CacheFolder);
			if (Directory.Exists(CacheFolder)) Directory.Delete(CacheFolder, true);
			foreach (string name in new[] { "test-a.txt", "test-b.dll", "diibook.exe" })
			{
				File.Delete(Path.Combine(AppFolder, name));
			}
		}

		void Serve()
		{
			// After Dispose closes the listener, GetContext throws and the thread returns.
			while (_server.IsListening)
			{
				HttpListenerContext context;
				try { context = _server.GetContext(); }
				catch { return; }
				// For example, ".../test-a.txt" gives "test-a.txt" and the body "new test-a.txt",
				// while "missing.txt" gets a 404 and no body.
				string name = context.Request.Url.AbsolutePath.TrimStart('/');
				_requests.Enqueue(name);
				if (name.StartsWith("test-"))
				{
					byte[] body = Encoding.UTF8.GetBytes("new " + name);
					context.Response.OutputStream.Write(body, 0, body.Length);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		void Start(params string[] args)
		{
			// The entry point of FormUpdate's assembly is Program.Main. It is queued onto the
			// shared UI thread rather than called directly.
			MethodInfo main = typeof(FormUpdate).Assembly.EntryPoint;
			UiThread.Add(() =>
			{
				try { main.Invoke(null, new object[] { args }); }
				catch (Exception ex) { _programError = ex; }
				_ended.Set();
			});
		}

		static Form MessageBoxForm()
		{
			// Any open form other than the update window counts as a message box.
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is FormUpdate));
		}

		// 等待消息框, 返回其文字
		string Message()
		{
			Stopwatch watch = Stopwatch.StartNew();
			Form box;
			while ((box = MessageBoxForm()) == null)
			{
				// Fails if 30 seconds pass or Main has already ended without showing a box.
				Assert.True(watch.Elapsed.TotalSeconds < 30 && !_ended.WaitOne(0), "no message box");
				Thread.Sleep(50);
			}
			// The box's text is read from a non-public field. When that field is not found, the
			// type name is returned instead, so text assertions fail with a readable value.
			FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
			return text == null ? box.GetType().Name : (string)text.GetValue(box);
		}

		void Answer(DialogResult result)
		{
			Form box = MessageBoxForm();
			// Setting DialogResult on the box's own thread closes the modal box.
			box.Invoke(new MethodInvoker(() => box.DialogResult = result));
			// 句柄销毁时模态循环已结束
			while (box.IsHandleCreated) Thread.Sleep(20);
		}

		static FormUpdate Window
		{
			// Single throws unless exactly one update window is open.
			get { return Application.OpenForms.OfType<FormUpdate>().Single(); }
		}

		static string TextOf(string control)
		{
			return Window.Controls[control].Text;
		}

		static void Click(string button)
		{
			Window.Invoke(new MethodInvoker(((Button)Window.Controls[button]).PerformClick));
		}

		void AssertEnded()
		{
			// The program must end within 30 seconds, and Main must not have thrown.
			Assert.True(_ended.WaitOne(TimeSpan.FromSeconds(30)), "the program did not end");
			Assert.Null(_programError);
		}

		[Fact]
		public void DownloadsTheListIntoTheCacheFolderAndNoEndsTheProgram()
		{
			// An old cached copy must be overwritten by the new download.
			Directory.CreateDirectory(CacheFolder);
			File.WriteAllText(Path.Combine(CacheFolder, "test-a.txt"), "old");

			Start(_url + "test-a.txt", "1.0.0.1", _url + "test-b.dll", "2.0");

			Assert.Equal("下载完成,现在更新吗?", Message());
			// After both items, the state label shows 2/2, the link shows the last url and
			// progress reads 100.
			Assert.Equal("下载2/2...", TextOf("labelState"));
			Assert.Equal(_url + "test-b.dll", TextOf("linkLabel1"));
			Assert.Equal(100, ((ProgressBar)Window.Controls["progressBar1"]).Value);
			Assert.Equal("new test-a.txt", File.ReadAllText(Path.Combine(CacheFolder, "test-a.txt")));
			Assert.Equal("new test-b.dll", File.ReadAllText(Path.Combine(CacheFolder, "test-b.dll")));
			Assert.Empty(Directory.GetFiles(CacheFolder, "*.tmp"));
			// Answering No ends the program without copying anything into the application folder.
			Answer(DialogResult.No);
			AssertEnded();
			Assert.False(File.Exists(Path.Combine(AppFolder, "test-a.txt")));
		}

		[Fact]
		public void FailedDownloadShowsTheErrorAndFetchesNothingFurther()
		{
			// The first item returns 404, so the second url must never be requested.
			Start(_url + "missing.txt", "1.0", _url + "test-a.txt", "1.0");

			Assert.Equal("更新失败", Message());
			Assert.Contains("404", TextOf("labelState"));
			Answer(DialogResult.OK);
			Click("buttonCanel");
			AssertEnded();
			Assert.Equal(new[] { "missing.txt" }, _requests.ToArray());
		}

		[Fact]
		public void EmptyListSaysNothingToUpdateAndCancelEndsTheProgram()
		{
			// Called with no arguments, the download list is empty.
			Start();

			Assert.Equal("没有文件需要更新", Message());
			Answer(DialogResult.OK);
			Click("buttonCanel");
			AssertEnded();
			Assert.Empty(Application.OpenForms);
		}

		[Fact]
		public void YesClosesTheMainProgramCopiesTheFilesAndStartsIt()
		{
			// The fake diibook.exe is a shell script that creates this marker file when it is
			// started.
			string marker = Path.Combine(Path.GetTempPath(), "diibook-started");
			File.Delete(marker);
			File.WriteAllText(Path.Combine(AppFolder, "diibook.exe"), "#!/bin/sh\ntouch " + marker + "\n");
			Process.Start("chmod", "+x " + Path.Combine(AppFolder, "diibook.exe")).WaitForExit();
			// A copy of sleep named DiiBook stands in for a running main program, which the update
			// is expected to end.
			string sleep = Path.Combine(Path.GetTempPath(), "DiiBook");
			File.Copy("/bin/sleep", sleep, true);
			Process mainProgram = Process.Start(sleep, "60");

			Start(_url + "test-a.txt", "1.0.0.1", _url + "test-b.dll", "2.0");

			Assert.Equal("下载完成,现在更新吗?", Message());
			Answer(DialogResult.Yes);
			Assert.Equal("更新成功!", Message());
			Assert.True(mainProgram.HasExited);
			Assert.Equal("new test-a.txt", File.ReadAllText(Path.Combine(AppFolder, "test-a.txt")));
			Assert.Equal("new test-b.dll", File.ReadAllText(Path.Combine(AppFolder, "test-b.dll")));
			Answer(DialogResult.OK);
			AssertEnded();
			// After a successful update the cache folder is removed. The marker must then appear
			// within 5 seconds, showing diibook.exe was started.
			Assert.False(Directory.Exists(CacheFolder));
			Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 5000));
		}

		[Fact]
		public void FailedCopyNamesTheCacheFolder()
		{
			// Mono 会复制到同名目录之内, 所以用指向不存在目录的链接让复制失败
			Process.Start("ln", "-s /nonexistent/test-a.txt " + Path.Combine(AppFolder, "test-a.txt")).WaitForExit();

			// The copy into the application folder fails here. The error message must list the
			// cache folder on a line of its own, and the downloaded file must stay in the cache.
			Start(_url + "test-a.txt", "1.0");

			Assert.Equal("下载完成,现在更新吗?", Message());
			Answer(DialogResult.Yes);
			Assert.Contains(Environment.NewLine + CacheFolder + Environment.NewLine, Message());
			Answer(DialogResult.OK);
			AssertEnded();
			Assert.True(File.Exists(Path.Combine(CacheFolder, "test-a.txt")));
		}

		[Fact]
		public void CacheFolderThatCannotBeCreatedIsReportedAndEndsTheProgram()
		{
			// A plain file at the cache path stops the folder from being created, so no download
			// request may be made.
			File.WriteAllText(CacheFolder, "");

			Start(_url + "test-a.txt", "1.0");

			Assert.StartsWith("未知错误" + Environment.NewLine, Message());
			Answer(DialogResult.OK);
			AssertEnded();
			Assert.Empty(_requests);
		}

		[Fact]
		public void WindowOpensWithItsIconAndMinimisesToTheTray()
		{
			Start();

			Assert.Equal("没有文件需要更新", Message());
			Answer(DialogResult.OK);
			FormUpdate window = Window;
			Assert.NotNull(window.Icon);
			// The tray icon is a non-public field, read through reflection.
			NotifyIcon tray = (NotifyIcon)typeof(FormUpdate).GetField("notifyIcon1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
			Click("buttonMinSize");
			Assert.False(window.Visible);
			Assert.True(tray.Visible);
			// NotifyIcon.OnClick is protected, so a tray click is simulated by invoking it through
			// reflection on the window's thread.
			MethodInfo trayClick = typeof(NotifyIcon).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
			window.Invoke(new MethodInvoker(() => trayClick.Invoke(tray, new object[] { EventArgs.Empty })));
			Assert.True(window.Visible);
			Assert.False(tray.Visible);
			Click("buttonCanel");
			AssertEnded();
		}

		[Fact]
		public void LoggerWritesErrorsToUpdateLogBesideTheAssembly()
		{
			// The log file sits in a logs folder beside the assembly holding Logger.
			string log = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "logs", "Update.log");
			// A fresh GUID keeps this run's line apart from lines written by earlier runs.
			string mark = Guid.NewGuid().ToString();

			Logger.Error(LogTypes.Update, "mark {0} {1}", mark, 42);

			// The format arguments are filled in, for example "mark <guid> 42".
			Assert.Contains(File.ReadAllLines(log), line => line.StartsWith("<Error><") && line.EndsWith("[Update] mark " + mark + " 42"));

			// 异常文字中的花括号不当作格式
			Logger.Exception(LogTypes.Update, new Exception("{" + mark + "}"));

			// The exception text appears literally, braces included.
			Assert.Contains("System.Exception: {" + mark + "}", File.ReadAllText(log));
		}
	}
}
