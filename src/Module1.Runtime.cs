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
		/// How many domains have begun initializing; the one that brings it back to zero runs
		/// UninitializeLastDomain.
		/// </summary>
		internal static int domainCount;

		// Managed start-up finished (IsManagedInitialized).
		internal static bool managedInitialized;

		// The per-process stage is under way; its half-made exit list is not cleaned up.
		internal static bool perProcessInitializing;

		// The native stage is under way.
		internal static bool nativeInitializing;

		// This module started the native C runtime, so _cexit is its to call.
		internal static bool startedNativeRuntime;

		// The process-wide exit list: encoded begin, encoded end and capacity, as the app-domain trio.
		internal static unsafe void** __onexitbegin_m;

		internal static unsafe void** __onexitend_m;

		internal static uint __exit_list_size_m;

		// The particle state's start-up call; it runs with the native static initializers.
		internal static AutoCall particleStateAutoCall;

		/// <summary>
		/// The start: what a C++/CLI module does in its static constructor.
		/// </summary>
		[ModuleInitializer]
		internal static unsafe void ModuleStart()
		{
			CrtImplementationDetails.LanguageSupport support;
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
		internal static unsafe void InitializeStages(CrtImplementationDetails.LanguageSupport* support)
		{
			SetHandleString((StringHandle*)support, "The C++ module failed to load during vtable initialization.\n");
			initializedVtables = CrtImplementationDetails.Progress.Started;
			initializedVtables = CrtImplementationDetails.Progress.Finished;
			InitializeDefaultDomain(support);
			SetHandleString((StringHandle*)support, "The C++ module failed to load during native initialization.\n");
			initializedNative = CrtImplementationDetails.Progress.Started;
			nativeInitializing = true;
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
				startedNativeRuntime = true;
			}
			nativeInitializing = false;
			initializedNative = CrtImplementationDetails.Progress.Finished;
			SetHandleString((StringHandle*)support, "The C++ module failed to load during process initialization.\n");
			initializedPerProcess = CrtImplementationDetails.Progress.Started;
			perProcessInitializing = true;
			_initatexit_m();
			perProcessInitializing = false;
			initializedPerProcess = CrtImplementationDetails.Progress.Finished;
			SetHandleString((StringHandle*)support, "The C++ module failed to load during appdomain initialization.\n");
			initializedPerAppDomain = CrtImplementationDetails.Progress.Started;
			_initatexit_app_domain();
			initializedPerAppDomain = CrtImplementationDetails.Progress.Finished;
			RegisterUnloadHandler(support);
			domainInitialized = 1;
			managedInitialized = true;
		}

		internal static void EnterDefaultDomain()
		{
			defaultDomainEntered = true;
		}

		/// <summary>
		/// The last domain's teardown: the process-wide exit when it is due, then every flag back
		/// to its start.
		/// </summary>
		internal static unsafe void UninitializeLastDomain()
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
			managedInitialized = false;
		}

		// The process-wide exit list is held.
		internal static unsafe bool HasProcessExitList()
		{
			return __onexitbegin_m != null;
		}

		// The native stage has begun in this module.
		internal static bool NativeStageStarted()
		{
			return initializedNative != CrtImplementationDetails.Progress.NotStarted;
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
			fixed (void*** begin = &__onexitbegin_m, end = &__onexitend_m)
			{
				fixed (uint* size = &__exit_list_size_m)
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

		internal static unsafe void AllocLockHandle(object value)
		{
			lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
		}

		internal static unsafe object GetLockObject()
		{
			return (lockHandle == null) ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
		}

		internal static unsafe void FreeLockHandle()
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
		internal static void ThrowBadArrayNewLength()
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
