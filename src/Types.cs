using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// The compiler puts a method with this attribute into the module's static constructor;
	/// net48 does not declare it, so the module declares it for itself.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
	}
}

namespace ns
{
	// Native structs stay opaque: each is only a size, and the code reads it by byte offset.
	[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct pVector { }
	[StructLayout(LayoutKind.Sequential, Size = 80)] internal struct Particle { }
	[StructLayout(LayoutKind.Sequential, Size = 68)] internal struct pDomain { }
	[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct ParticleGroup { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _ParticleState { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct AutoCall { }
	// Every action record, and the header record each action list starts with, is 396 bytes.
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAHeader { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct ParticleAction { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAAvoid { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PABounce { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PACallActionList { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PACopyVertexB { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PADamping { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAExplosion { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAFollow { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAGravitate { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAGravity { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAJet { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAKillOld { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAMatchVelocity { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAMove { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAOrbitLine { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAOrbitPoint { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PARandomAccel { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PARandomDisplace { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PARandomVelocity { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PARestore { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PASink { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PASinkVelocity { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PASource { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PASpeedLimit { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PATargetColor { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PATargetSize { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PATargetVelocity { }
	[StructLayout(LayoutKind.Sequential, Size = 396)] internal struct PAVortex { }

	// C++ runtime shapes.
	[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _s__ThrowInfo { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct __std_exception_data { }
	// The exception record pointer at 0, the context pointer at 4.
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _EXCEPTION_POINTERS { }
	// The exception code at 0.
	[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct EHExceptionRecord { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }
	// A GCHandle kept as a 4-byte int.
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct StringHandle { }

	internal enum __scrt_native_startup_state
	{
		uninitialized,
		initializing,
		initialized
	}

	internal static class std
	{
		[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct exception_ptr { }
		[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _Iterator_base12 { }
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _Container_base0 { }
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _Fake_allocator { }
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _Fake_proxy_ptr_impl { }
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct allocator { }
		// A string value: the 16-byte buffer, the size at 16 and the capacity at 20.
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct _String_val
		{
			[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _Bxty { }
		}
		[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _Compressed_pair { }
		[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct basic_string { }
	}

	internal static class h
	{
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct __clr_placement_new_t { }
	}

	internal static class e
	{
		[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct __clr_placement_new_t { }
	}

	internal static class CrtImplementationDetails
	{
		internal enum Progress
		{
			NotStarted,
			Started,
			Finished
		}

		internal struct LanguageSupport
		{
			internal StringHandle handle;
		}

		internal class ThisModule
		{
		}

		internal class ModuleLoadException : Exception
		{
			internal ModuleLoadException(string message) : base(message)
			{
			}

			internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}

		/// <summary>
		/// A failure while cleaning up after a failed load: it keeps the nested exception beside
		/// the one that made the load fail.
		/// </summary>
		internal class ModuleLoadExceptionHandlerException : ModuleLoadException
		{
			internal readonly Exception NestedException;

			internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
			{
				NestedException = nestedException;
			}
		}

		/// <summary>
		/// Runs its handlers once each, last added first, when the app domain unloads or the
		/// process exits, whichever comes first.
		/// </summary>
		internal class ModuleUninitializer
		{
			internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

			private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

			private ModuleUninitializer()
			{
				AppDomain.CurrentDomain.DomainUnload += Uninitialize;
				AppDomain.CurrentDomain.ProcessExit += Uninitialize;
			}

			internal void AddHandler(EventHandler handler)
			{
				lock (handlers)
				{
					handlers.Push(handler);
				}
			}

			private void Uninitialize(object source, EventArgs arguments)
			{
				while (true)
				{
					EventHandler handler;
					lock (handlers)
					{
						if (handlers.Count == 0)
						{
							return;
						}
						handler = handlers.Pop();
					}
					handler(source, arguments);
				}
			}
		}
	}
}
