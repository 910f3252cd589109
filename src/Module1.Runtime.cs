using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ns
{
	internal partial class Module1
	{
		/// <summary>
		/// Outside DllMain, so managed code is safe to run (neither 0 nor 1).
		/// </summary>
		internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

		internal static __scrt_native_startup_state __scrt_current_native_startup_state;

		/// <summary>
		/// How many domains have begun initializing; the one that brings it back to zero runs vq.
		/// </summary>
		internal static int mu;

		// Managed start-up finished (IsManagedInitialized).
		internal static bool mr;

		// The per-process stage is under way; its half-made exit list is not cleaned up.
		internal static bool mt;

		// The native stage is under way.
		internal static bool na;

		// This module started the native C runtime, so _cexit is its to call.
		internal static bool mx;

		// The process-wide exit list: encoded begin, encoded end and capacity, as the app-domain trio.
		internal static unsafe void** nk;

		internal static unsafe void** no;

		internal static uint nl;

		// The particle state's start-up call; it runs with the native static initializers.
		internal static AutoCall particleStateAutoCall;

		/// <summary>
		/// The start: what a C++/CLI module does in its static constructor.
		/// </summary>
		[ModuleInitializer]
		internal static unsafe void ModuleStart()
		{
			d.LanguageSupport support;
			LanguageSupportInit(&support);
			try
			{
				Initialize(&support);
			}
			finally
			{
				LanguageSupportDestroy(&support);
			}
		}

		/// <summary>
		/// The start-up stages in order. Each sets its failure message first, so a stage that
		/// throws is named by Initialize's ModuleLoadException.
		/// </summary>
		internal static unsafe void vn(d.LanguageSupport* support)
		{
			SetHandleString((ig*)support, "The C++ module failed to load during vtable initialization.\n");
			initializedVtables = d.Progress.Started;
			initializedVtables = d.Progress.Finished;
			InitializeDefaultDomain(support);
			SetHandleString((ig*)support, "The C++ module failed to load during native initialization.\n");
			initializedNative = d.Progress.Started;
			na = true;
			// A start that finds the native runtime half-started cannot go on.
			if (__scrt_current_native_startup_state == __scrt_native_startup_state.initializing)
			{
				throw new InvalidOperationException("The native runtime is already being initialized.");
			}
			if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
			{
				__scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
				fixed (AutoCall* call = &particleStateAutoCall)
				{
					ParticleStateInit(call);
				}
				__scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
				mx = true;
			}
			na = false;
			initializedNative = d.Progress.Finished;
			SetHandleString((ig*)support, "The C++ module failed to load during process initialization.\n");
			initializedPerProcess = d.Progress.Started;
			mt = true;
			_initatexit_m();
			mt = false;
			initializedPerProcess = d.Progress.Finished;
			SetHandleString((ig*)support, "The C++ module failed to load during appdomain initialization.\n");
			initializedPerAppDomain = d.Progress.Started;
			_initatexit_app_domain();
			initializedPerAppDomain = d.Progress.Finished;
			RegisterUnloadHandler(support);
			domainInitialized = 1;
			mr = true;
		}

		internal static void uy()
		{
			defaultDomainEntered = true;
		}

		/// <summary>
		/// The last domain's teardown: the process-wide exit when it is due, then every flag back
		/// to its start.
		/// </summary>
		internal static unsafe void vq()
		{
			if (NeedsCleanup())
			{
				NativeExitCallback(null);
			}
			ResetDomainInitialized();
			ResetUninitializeStarted();
			ResetDefaultDomainEntered();
			ResetInitializedPerAppDomain();
			ResetInitializedPerProcess();
			ResetInitializedVtables();
			ResetInitializedNative();
			mr = false;
		}

		// The process-wide exit list is held.
		internal static unsafe bool uu()
		{
			return nk != null;
		}

		// The native stage has begun in this module.
		internal static bool uv()
		{
			return initializedNative != d.Progress.NotStarted;
		}

		internal static unsafe void _app_exit_callback()
		{
			fixed (void*** begin = &__onexitbegin_app_domain, end = &__onexitend_app_domain)
			{
				fixed (uint* size = &__exit_list_size_app_domain)
				{
					RunExitList(begin, end, size);
				}
			}
		}

		internal static unsafe void _exit_callback()
		{
			fixed (void*** begin = &nk, end = &no)
			{
				fixed (uint* size = &nl)
				{
					RunExitList(begin, end, size);
				}
			}
		}

		/// <summary>
		/// Calls each 4-byte entry of an exit list, the last registered first, then frees the list
		/// and gives back the lock reference that made it. A list that is not there does nothing.
		/// </summary>
		internal static unsafe void RunExitList(void*** __ponexitbegin_e, void*** __ponexitend_e, uint* __pexit_list_size)
		{
			if (*__ponexitbegin_e == null)
			{
				return;
			}
			byte* begin = (byte*)DecodePointer(*__ponexitbegin_e);
			byte* end = (byte*)DecodePointer(*__ponexitend_e);
			*__ponexitbegin_e = null;
			*__ponexitend_e = null;
			*__pexit_list_size = 0U;
			for (byte* entry = end - 4; entry >= begin; entry -= 4)
			{
				((delegate*<void>)*(int*)entry)();
			}
			Marshal.FreeHGlobal(new IntPtr(begin));
			ReleaseLock();
		}

		internal static unsafe void wc(object value)
		{
			lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
		}

		internal static unsafe object wd()
		{
			return (lockHandle == null) ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
		}

		internal static unsafe void we()
		{
			if (lockHandle != null)
			{
				GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
				lockHandle = null;
			}
		}

		/// <summary>
		/// A padded size that wrapped around: no block can hold it.
		/// </summary>
		internal static void ol()
		{
			throw new OutOfMemoryException("bad array new length");
		}

		/// <summary>
		/// Runs the destructor on each of count elements of size bytes, the last element first.
		/// </summary>
		internal static unsafe void __ehvec_dtor(void* ptr, uint size, uint count, delegate*<void*, void> destructor)
		{
			byte* element = (byte*)ptr + size * count;
			while (count-- != 0U)
			{
				element -= size;
				destructor(element);
			}
		}
	}
}
