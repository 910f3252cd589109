/*
 * Checks the module's start and shutdown. Most tests run their body in a new app domain, where the
 * module constructor runs afresh and statics such as the calls log start empty; results come back
 * through AppDomain data. Entries go onto the per-domain or per-process exit list through
 * _atexit_helper. The tests then check the order the lists run in, how a failed start cleans up,
 * the lock's references and GCHandle strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ns;
using Xunit;

namespace Module1.Tests
{
	public unsafe class ModuleRuntimeTests : ModuleTest
	{
		/// <summary>
		/// Runs body in a new app domain, where the module starts itself afresh, and gives back
		/// what body stored with AppDomain.SetData("result", …).
		/// </summary>
		private static object InNewDomain(CrossAppDomainDelegate body, string path = null)
		{
			// ApplicationBase points at the test assembly's folder, so the new domain can load
			// this assembly and the module.
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ModuleRuntimeTests).Assembly.Location) };
			AppDomain domain = AppDomain.CreateDomain("module", null, setup);
			// The path is set before the module starts, so writers registered later in that domain
			// can read it.
			domain.SetData("path", path);
			domain.DoCallBack(StartModule);
			domain.DoCallBack(body);
			// The result is read before Unload, because unloading runs the exit lists and discards
			// the domain.
			object result = domain.GetData("result");
			AppDomain.Unload(domain);
			return result;
		}

		/// <summary>
		/// Each app domain has its own copy of this list, so every new domain starts with it empty.
		/// </summary>
		private static readonly List<string> calls = new List<string>();

		private static void First() => calls.Add("first");

		private static void Filler() => calls.Add("filler");

		private static void Last() => calls.Add("last");

		private static void Process() => calls.Add("process");

		private static void WriteApp() => File.AppendAllText((string)AppDomain.CurrentDomain.GetData("path"), "app ");

		private static void WriteProcess() => File.AppendAllText((string)AppDomain.CurrentDomain.GetData("path"), "process ");

		private static int AddToAppList(delegate*<void> func)
		{
			// fixed pins the static fields so their addresses can be passed to _atexit_helper,
			// which takes the size, end and begin in that order.
			fixed (void*** begin = &ns.Module1.__onexitbegin_app_domain, end = &ns.Module1.__onexitend_app_domain)
			fixed (uint* size = &ns.Module1.__exit_list_size_app_domain)
			{
				return ns.Module1._atexit_helper(func, size, end, begin);
			}
		}

		private static int AddToProcessList(delegate*<void> func)
		{
			fixed (void*** begin = &ns.Module1.__onexitbegin_m, end = &ns.Module1.__onexitend_m)
			fixed (uint* size = &ns.Module1.__exit_list_size_m)
			{
				return ns.Module1._atexit_helper(func, size, end, begin);
			}
		}

		[Fact]
		public void TheModuleStartsItself()
		{
			// After the module constructor in the test domain, each start stage reads Finished,
			// both exit lists exist and each table holds 16 slots.
			Assert.Equal(CrtImplementationDetails.Progress.Finished, ns.Module1.initializedVtables);
			Assert.Equal(CrtImplementationDetails.Progress.Finished, ns.Module1.initializedNative);
			Assert.Equal(CrtImplementationDetails.Progress.Finished, ns.Module1.initializedPerProcess);
			Assert.Equal(CrtImplementationDetails.Progress.Finished, ns.Module1.initializedPerAppDomain);
			Assert.Equal(1, ns.Module1.domainInitialized);
			Assert.True(ns.Module1.defaultDomainEntered);
			Assert.True(ns.Module1.IsManagedInitialized());
			Assert.Equal(__scrt_native_startup_state.initialized, ns.Module1.__scrt_current_native_startup_state);
			Assert.True(ns.Module1.__onexitbegin_m != null && ns.Module1.__onexitbegin_app_domain != null);
			Assert.Equal(16, ns.Module1.groupTableSize);
			Assert.Equal(16, ns.Module1.actionListTableSize);
			Assert.True(ns.Module1.NeedsCleanup());
		}

		private static void FailingStart()
		{
			AddToAppList(&First);
			int count = ns.Module1.domainCount;
			// Setting the native state to initializing makes the repeated start fail in its native
			// stage.
			ns.Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
			try
			{
				ns.Module1.ModuleStart();
			}
			catch (CrtImplementationDetails.ModuleLoadException ex)
			{
				// The message, the inner exception's type, the calls made while failing and the
				// change in domainCount all come back as strings.
				AppDomain.CurrentDomain.SetData("result", new[] { ex.Message, ex.InnerException.GetType().Name, string.Join(" ", calls), (ns.Module1.domainCount - count).ToString() });
			}
		}

		[Fact]
		public void AFailingStageRaisesModuleLoadExceptionWithItsMessageAndCleansUp()
		{
			string[] result = (string[])InNewDomain(FailingStart);
			Assert.Equal("The C++ module failed to load during native initialization.\n", result[0]);
			Assert.Equal("InvalidOperationException", result[1]);
			// Only First ran, so the failed start ran the app-domain exit list, and domainCount
			// ended where it began.
			Assert.Equal("first", result[2]);
			Assert.Equal("0", result[3]);
		}

		private static void RunBothLists()
		{
			// A null function is refused with −1.
			int nullResult = AddToAppList(null);
			AddToAppList(&First);
			for (int i = 0; i < 38; i++)
			{
				AddToAppList(&Filler);
			}
			// This puts 40 entries on the app-domain list and one on the process list.
			AddToAppList(&Last);
			AddToProcessList(&Process);
			ns.Module1._app_exit_callback();
			// Each callback runs twice, yet the expected 41 calls show that every entry ran only
			// once.
			ns.Module1._app_exit_callback();
			ns.Module1._exit_callback();
			ns.Module1._exit_callback();
			AppDomain.CurrentDomain.SetData("result", new[] { nullResult, calls.Count, calls.IndexOf("last"), calls.LastIndexOf("first"), calls.IndexOf("process"), calls.FindAll(c => c == "filler").Count });
		}

		[Fact]
		public void ExitListsRunEachEntryOnceLastRegisteredFirst()
		{
			int[] result = (int[])InNewDomain(RunBothLists);
			// Last ran first at index 0 and First at 39, the reverse of registration. The process
			// entry ran at 40, after the whole app-domain list.
			Assert.Equal(new[] { -1, 41, 0, 39, 40, 38 }, result);
		}

		private static void UnloadTwice()
		{
			AddToAppList(&First);
			AddToProcessList(&Process);
			ns.Module1.DomainUnload(null, EventArgs.Empty);
			// The second unload must find nothing left to run and nothing to undo.
			ns.Module1.DomainUnload(null, EventArgs.Empty);
			AppDomain.CurrentDomain.SetData("result", new[]
			{
				string.Join(" ", calls), ns.Module1.domainCount.ToString(), ns.Module1.domainInitialized.ToString(), ns.Module1.initializedNative.ToString(),
				ns.Module1.initializedPerAppDomain.ToString(), ns.Module1.IsManagedInitialized().ToString(), ns.Module1.__scrt_current_native_startup_state.ToString(),
				(ns.Module1.__onexitbegin_m == null).ToString(), ns.Module1.LockExists().ToString()
			});
		}

		[Fact]
		public void TheLastDomainUnloadRunsTheListsOnceAndResetsTheModule()
		{
			string[] result = (string[])InNewDomain(UnloadTwice);
			// After the unload First and Process each ran once and the counts are zero. Both
			// checked stages read NotStarted, the process list pointer is null and the lock is
			// gone.
			Assert.Equal(new[] { "first process", "0", "0", "NotStarted", "NotStarted", "False", "uninitialized", "True", "False" }, result);
		}

		private static void RegisterWriters()
		{
			AddToAppList(&WriteApp);
			AddToProcessList(&WriteProcess);
		}

		[Fact]
		public void UnloadingTheDomainRunsItsExitCallbacks()
		{
			// A temp file carries the output out, since the domain's statics vanish when it
			// unloads.
			string path = Path.GetTempFileName();
			InNewDomain(RegisterWriters, path);
			// Unloading ran the app-domain list before the process list.
			Assert.Equal("app process ", File.ReadAllText(path));
			File.Delete(path);
		}

		private static void LockWithoutReferences()
		{
			// The start took one lock reference for each exit list.
			ns.Module1.ReleaseLock();
			ns.Module1.ReleaseLock();
			// With no references the lock neither exists nor can be entered or left. EnsureLock
			// creates it, and after that entering and leaving succeed.
			bool[] result = { ns.Module1.LockExists(), ns.Module1.TryEnterLock(), ns.Module1.TryExitLock(), ns.Module1.EnsureLock(), ns.Module1.TryEnterLock(), ns.Module1.TryExitLock() };
			AppDomain.CurrentDomain.SetData("result", result);
		}

		[Fact]
		public void TheLockExistsWhileItHasReferences()
		{
			Assert.Equal(new[] { false, false, false, true, true, true }, (bool[])InNewDomain(LockWithoutReferences));
		}

		[Fact]
		public void HandleStringsRoundTrip()
		{
			StringHandle handle;
			ns.Module1.AllocHandle(&handle);
			// A freshly allocated handle holds no string.
			Assert.Null(ns.Module1.GetHandleString(&handle));
			ns.Module1.SetHandleString(&handle, "stage failed");
			Assert.Equal("stage failed", ns.Module1.GetHandleString(&handle));
			ns.Module1.FreeHandle(&handle);
			// Freeing the handle zeroes its 4-byte int.
			Assert.Equal(0, *(int*)&handle);
		}
	}
}
