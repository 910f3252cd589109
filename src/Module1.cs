/*
 * Provides the particle-system core and the runtime support for a module that mixes managed code
 * with calls into the C and C++ runtime DLLs. Vectors, particles and domains are raw byte layouts
 * handled through pointer arithmetic. A particle group is a 12-byte header, whose first int is the
 * live count and whose second is the capacity, followed by 80-byte particle slots.
 * _pCallActionList walks an array of 396-byte action records and hands each one, by its type code,
 * to an Execute method for that action. Startup goes through Initialize, which counts domains and
 * reports failures through a message held in a GCHandle, and DomainUnload and Cleanup undo that
 * count. _atexit_helper appends exit callbacks while holding a reference-counted monitor lock.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace ns
{
	internal partial class Module1
	{
		/// <summary>
		/// FixedAddressValueType keeps each of these statics at one address, so native code that
		/// holds a pointer to one stays valid. The Progress fields go back to NotStarted through
		/// the Reset methods further down.
		/// </summary>
		[FixedAddressValueType]
		internal static CrtImplementationDetails.Progress initializedVtables;

		/// <summary>
		/// Once-flag for DomainUnload. Interlocked.Exchange sets it to 1, and only the caller that
		/// saw 0 goes on to tear down. ResetUninitializeStarted puts it back to 0.
		/// </summary>
		[FixedAddressValueType]
		internal static int uninitializeStarted;

		[FixedAddressValueType]
		internal static CrtImplementationDetails.Progress initializedNative;

		/// <summary>
		/// DomainUnload does nothing while this is 0. ResetDomainInitialized clears it.
		/// </summary>
		[FixedAddressValueType]
		internal static int domainInitialized;

		[FixedAddressValueType]
		internal static CrtImplementationDetails.Progress initializedPerProcess;

		[FixedAddressValueType]
		internal static bool defaultDomainEntered;

		[FixedAddressValueType]
		internal static CrtImplementationDetails.Progress initializedPerAppDomain;

		/// <summary>
		/// Holds an EncodePointer-encoded pointer to the next free slot of the app-domain exit
		/// list. It starts equal to the begin pointer, which marks the list as empty.
		/// </summary>
		[FixedAddressValueType]
		internal static unsafe void** __onexitend_app_domain;

		/// <summary>
		/// Raw GCHandle value for the lock object, or null when no lock exists. GetLock turns it
		/// back into a GCHandle.
		/// </summary>
		[FixedAddressValueType]
		internal static unsafe void* lockHandle;

		/// <summary>
		/// Number of outstanding AddLockRef calls. When RemoveLockRef brings it to zero, the lock
		/// handle is freed.
		/// </summary>
		[FixedAddressValueType]
		internal static int lockRefCount;

		/// <summary>
		/// Capacity of the app-domain exit list in four-byte slots. _initatexit_app_domain sets it
		/// to 32.
		/// </summary>
		[FixedAddressValueType]
		internal static uint __exit_list_size_app_domain;

		/// <summary>
		/// Encoded pointer to the start of the exit-list block allocated with Marshal.AllocHGlobal.
		/// </summary>
		[FixedAddressValueType]
		internal static unsafe void** __onexitbegin_app_domain;

		/// <summary>
		/// Pointers in the exit lists are stored encoded. _atexit_helper decodes them with this
		/// call before doing any arithmetic and encodes them again with EncodePointer afterwards.
		/// </summary>
		[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SecurityCritical]
		[SuppressUnmanagedCodeSecurity]
		public static extern unsafe void* DecodePointer(void* _Ptr);

		[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
		[SuppressUnmanagedCodeSecurity]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SecurityCritical]
		public static extern unsafe void* EncodePointer(void* _Ptr);

		/// <summary>
		/// Called by AllocateAligned when the underlying allocation returns null.
		/// </summary>
		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void _invalid_parameter_noinfo_noreturn();

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

		/// <summary>
		/// ParticleStateInit uses this to obtain each of its two 64-byte tables.
		/// </summary>
		[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void* newArray(uint p0);

		[DllImport("msvcp140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void __ExceptionPtrDestroy(void* p0);

		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void delete(void* p0, uint p1);

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void wr(sbyte* p0);

		[DllImport("msvcp140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

		/// <summary>
		/// Raw allocation. Allocate calls it directly, and the Allocate helpers call it for
		/// requests under 4096 bytes. Larger requests go through AllocateAligned, which also ends
		/// up here.
		/// </summary>
		[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void* @new(uint p0);

		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void deleteArray(void* p0, uint p1);

		[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void deleteArray(void* p0);

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

		/// <summary>
		/// RandomVector and NormalRandom draw from this and divide the result by 32767.
		/// </summary>
		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern int rand();

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void** __current_exception_context();

		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void terminate();

		[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void** __current_exception();

		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern unsafe void* _getFiberPtrId();

		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void _cexit();

		[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void Sleep(uint p0);

		[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		[MethodImpl(MethodImplOptions.Unmanaged)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void abort();

		[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern void __security_init_cookie();

		/// <summary>
		/// Placement form. It ignores the size and the tag and returns _Where, so the caller
		/// constructs into memory it already owns.
		/// </summary>
		internal static unsafe void* @new(uint _Size, void* _Where, h.__clr_placement_new_t _Tag)
		{
			return _Where;
		}

		internal static unsafe void* @new(uint _Size, void* _Where)
		{
			return _Where;
		}

		/// <summary>
		/// Leaves all three components untouched, so the vector keeps whatever the memory held
		/// before.
		/// </summary>
		internal static unsafe pVector* VectorInit(pVector* v)
		{
			return v;
		}

		/// <summary>
		/// Copies x, y and z one float at a time and returns dest, so calls can be chained.
		/// </summary>
		internal static unsafe pVector* VectorCopy(pVector* dest, pVector* source)
		{
			*(float*)dest = *(float*)source;
			*(float*)((byte*)dest + sizeof(float)) = *(float*)((byte*)source + sizeof(float));
			*(float*)((byte*)dest + 2 * sizeof(float)) = *(float*)((byte*)source + 2 * sizeof(float));
			return dest;
		}

		/// <summary>
		/// Copies a whole 80-byte particle as twenty floats: six three-float groups at offsets 0 to
		/// 71, then single floats at 72 and 76. RemoveParticle and the kill and sink actions use it
		/// to move the last live particle into a freed slot.
		/// </summary>
		internal static unsafe Particle* ParticleCopy(Particle* dest, Particle* source)
		{
			*(float*)dest = *(float*)source;
			*(float*)((byte*)dest + sizeof(float)) = *(float*)((byte*)source + sizeof(float));
			*(float*)((byte*)dest + 2 * sizeof(float)) = *(float*)((byte*)source + 2 * sizeof(float));
			*(float*)((byte*)dest + 12) = *(float*)((byte*)source + 12);
			*(float*)((byte*)dest + 12 + sizeof(float)) = *(float*)((byte*)source + 12 + sizeof(float));
			*(float*)((byte*)dest + 12 + 2 * sizeof(float)) = *(float*)((byte*)source + 12 + 2 * sizeof(float));
			*(float*)((byte*)dest + 24) = *(float*)((byte*)source + 24);
			*(float*)((byte*)dest + 24 + sizeof(float)) = *(float*)((byte*)source + 24 + sizeof(float));
			*(float*)((byte*)dest + 24 + 2 * sizeof(float)) = *(float*)((byte*)source + 24 + 2 * sizeof(float));
			*(float*)((byte*)dest + 36) = *(float*)((byte*)source + 36);
			*(float*)((byte*)dest + 36 + sizeof(float)) = *(float*)((byte*)source + 36 + sizeof(float));
			*(float*)((byte*)dest + 36 + 2 * sizeof(float)) = *(float*)((byte*)source + 36 + 2 * sizeof(float));
			*(float*)((byte*)dest + 48) = *(float*)((byte*)source + 48);
			*(float*)((byte*)dest + 48 + sizeof(float)) = *(float*)((byte*)source + 48 + sizeof(float));
			*(float*)((byte*)dest + 48 + 2 * sizeof(float)) = *(float*)((byte*)source + 48 + 2 * sizeof(float));
			*(float*)((byte*)dest + 60) = *(float*)((byte*)source + 60);
			*(float*)((byte*)dest + 60 + sizeof(float)) = *(float*)((byte*)source + 60 + sizeof(float));
			*(float*)((byte*)dest + 60 + 2 * sizeof(float)) = *(float*)((byte*)source + 60 + 2 * sizeof(float));
			*(float*)((byte*)dest + 72) = *(float*)((byte*)source + 72);
			*(float*)((byte*)dest + 76) = *(float*)((byte*)source + 76);
			return dest;
		}

		internal static unsafe pDomain* DomainInit(pDomain* domain)
		{
			return domain;
		}

		/// <summary>
		/// Hands the exception_ptr storage to the runtime's __ExceptionPtrDestroy.
		/// </summary>
		internal static unsafe void ExceptionPtrDestroy(std.exception_ptr* exceptionPtr)
		{
			__ExceptionPtrDestroy((void*)exceptionPtr);
		}

		/// <summary>
		/// Zeroes both four-byte words of the target before __ExceptionPtrCopy fills it, so the
		/// copy starts from an empty exception_ptr and not from whatever the memory held.
		/// </summary>
		[SpecialName]
		internal static unsafe std.exception_ptr* ExceptionPtrCopy(std.exception_ptr* exceptionPtr, std.exception_ptr* _Rhs)
		{
			*(int*)exceptionPtr = 0;
			*(int*)((byte*)exceptionPtr + 4) = 0;
			__ExceptionPtrCopy((void*)exceptionPtr, (void*)_Rhs);
			return exceptionPtr;
		}

		/// <summary>
		/// Fixed upper bound of int.MaxValue; no argument is involved.
		/// </summary>
		internal static int MaxSize()
		{
			return int.MaxValue;
		}

		internal static unsafe void* Allocate(uint _Bytes)
		{
			return @new(_Bytes);
		}

		/// <summary>
		/// ContainerInit, ContainerSwap and ContainerAllocProxy have empty bodies and change no
		/// state.
		/// </summary>
		internal static unsafe void ContainerInit(std._Container_base0* container)
		{
		}

		internal static unsafe void ContainerSwap(std._Container_base0* container, std._Container_base0* other)
		{
		}

		internal static unsafe void ContainerAllocProxy(std._Container_base0* container, std._Fake_allocator* allocator)
		{
		}

		/// <summary>
		/// Clears the word at offset 4 and copies only the first word from _Right. IteratorAssign
		/// below copies the first word and leaves offset 4 alone.
		/// </summary>
		[SpecialName]
		internal static unsafe std._Iterator_base12* IteratorInitCopy(std._Iterator_base12* iterator, std._Iterator_base12* _Right)
		{
			*(int*)((byte*)iterator + 4) = 0;
			*(int*)iterator = *(int*)_Right;
			return iterator;
		}

		internal static unsafe std._Iterator_base12* IteratorAssign(std._Iterator_base12* iterator, std._Iterator_base12* _Right)
		{
			*(int*)iterator = *(int*)_Right;
			return iterator;
		}

		/// <summary>
		/// Returns proxy unchanged and reads neither allocator nor container. FakeProxyRelease is
		/// empty as well.
		/// </summary>
		internal static unsafe std._Fake_proxy_ptr_impl* FakeProxyInit(std._Fake_proxy_ptr_impl* proxy, std._Fake_allocator* allocator, std._Container_base0* container)
		{
			return proxy;
		}

		internal static unsafe void FakeProxyRelease(std._Fake_proxy_ptr_impl* proxy)
		{
		}

		/// <summary>
		/// Allocates the shared group and action-list tables and zeroes every slot. As a result,
		/// GetGroupPtr and GetListPtr return null for any slot not yet filled. The state argument
		/// is returned without being written.
		/// </summary>
		internal static unsafe AutoCall* ParticleStateInit(AutoCall* state)
		{
			// Both tables get 64 bytes, which is 16 four-byte slots. groupTableSize and
			// actionListTableSize must stay equal to that slot count because every lookup
			// bounds-checks against them.
			groupTable = (ParticleGroup**)newArray(64u);
			groupTableSize = 16;
			actionListTable = (PAHeader**)newArray(64u);
			actionListTableSize = 16;
			// Clears the sixteen slots of both tables in one pass, four bytes per step, at offsets
			// 0, 4, up to 60.
			int offset = 0;
			do
			{
				*(int*)((byte*)groupTable + offset) = 0;
				*(int*)((byte*)actionListTable + offset) = 0;
				offset += 4;
			}
			while (offset < 64);
			return state;
		}

		/// <summary>
		/// _PLock and _PUnLock have empty bodies and change no state.
		/// </summary>
		internal static void _PLock()
		{
		}

		internal static void _PUnLock()
		{
		}

		/// <summary>
		/// Copies a 68-byte domain record. It copies the int at offset 0, then four three-float
		/// groups at 4, 16, 28 and 40, then single floats at 52, 56, 60 and 64. DomainAssign
		/// performs the identical copy.
		/// </summary>
		internal static unsafe pDomain* DomainCopy(pDomain* dest, pDomain* source)
		{
			*(int*)dest = *(int*)source;
			*(float*)((byte*)dest + 4) = *(float*)((byte*)source + 4);
			*(float*)((byte*)dest + 4 + sizeof(float)) = *(float*)((byte*)source + 4 + sizeof(float));
			*(float*)((byte*)dest + 4 + 2 * sizeof(float)) = *(float*)((byte*)source + 4 + 2 * sizeof(float));
			*(float*)((byte*)dest + 16) = *(float*)((byte*)source + 16);
			*(float*)((byte*)dest + 16 + sizeof(float)) = *(float*)((byte*)source + 16 + sizeof(float));
			*(float*)((byte*)dest + 16 + 2 * sizeof(float)) = *(float*)((byte*)source + 16 + 2 * sizeof(float));
			*(float*)((byte*)dest + 28) = *(float*)((byte*)source + 28);
			*(float*)((byte*)dest + 28 + sizeof(float)) = *(float*)((byte*)source + 28 + sizeof(float));
			*(float*)((byte*)dest + 28 + 2 * sizeof(float)) = *(float*)((byte*)source + 28 + 2 * sizeof(float));
			*(float*)((byte*)dest + 40) = *(float*)((byte*)source + 40);
			*(float*)((byte*)dest + 40 + sizeof(float)) = *(float*)((byte*)source + 40 + sizeof(float));
			*(float*)((byte*)dest + 40 + 2 * sizeof(float)) = *(float*)((byte*)source + 40 + 2 * sizeof(float));
			*(float*)((byte*)dest + 52) = *(float*)((byte*)source + 52);
			*(float*)((byte*)dest + 56) = *(float*)((byte*)source + 56);
			*(float*)((byte*)dest + 60) = *(float*)((byte*)source + 60);
			*(float*)((byte*)dest + 64) = *(float*)((byte*)source + 64);
			return dest;
		}

		internal static unsafe ParticleGroup* GetGroupPtr(_ParticleState* state, int p_group_num)
		{
			// Numbers outside 0..groupTableSize−1 give null rather than reading past the table. A
			// number in range can still give null for an empty slot.
			if (p_group_num < 0)
			{
				return null;
			}
			if (p_group_num >= groupTableSize)
			{
				return null;
			}
			// Each slot is four bytes, so group 3 is read from byte 12 of the table. The state
			// argument is not used; the lookup always goes to the shared groupTable.
			return (ParticleGroup*)*(int*)((byte*)groupTable + p_group_num * 4);
		}

		/// <summary>
		/// Uses the same bounds rule as GetGroupPtr, applied to actionListTable and
		/// actionListTableSize.
		/// </summary>
		internal static unsafe PAHeader* GetListPtr(_ParticleState* state, int action_list_num)
		{
			if (action_list_num < 0)
			{
				return null;
			}
			if (action_list_num >= actionListTableSize)
			{
				return null;
			}
			return (PAHeader*)*(int*)((byte*)actionListTable + action_list_num * 4);
		}

		/// <summary>
		/// Runs num_actions consecutive action records against one group, in order. A null group,
		/// or a count of zero or less, does nothing.
		/// </summary>
		internal static unsafe void _pCallActionList(ParticleAction* apa, int num_actions, ParticleGroup* pg)
		{
			PAHeader* action;
			int remaining;
			if (pg != null)
			{
				action = (PAHeader*)apa;
				if (0 < num_actions)
				{
					remaining = num_actions;
					do
					{
						// The first int of each record is a 1-based type code, so subtracting one
						// maps code 1 to case 0 (Avoid) and code 27 to case 26 (Vortex). Any other
						// code matches no case and the record is skipped.
						switch (*(int*)action - 1)
						{
						case 0:
						{
							ExecuteAvoid((PAAvoid*)action, pg);
							break;
						}
						case 1:
						{
							ExecuteBounce((PABounce*)action, pg);
							break;
						}
						case 2:
						{
							ExecuteCallActionList((PACallActionList*)action, pg);
							break;
						}
						case 3:
						{
							ExecuteCopyVertexB((PACopyVertexB*)action, pg);
							break;
						}
						case 4:
						{
							ExecuteDamping((PADamping*)action, pg);
							break;
						}
						case 5:
						{
							ExecuteExplosion((PAExplosion*)action, pg);
							break;
						}
						case 6:
						{
							ExecuteFollow((PAFollow*)action, pg);
							break;
						}
						case 7:
						{
							ExecuteGravitate((PAGravitate*)action, pg);
							break;
						}
						case 8:
						{
							ExecuteGravity((PAGravity*)action, pg);
							break;
						}
						case 9:
						{
							ExecuteJet((PAJet*)action, pg);
							break;
						}
						case 10:
						{
							ExecuteKillOld((PAKillOld*)action, pg);
							break;
						}
						case 11:
						{
							ExecuteMatchVelocity((PAMatchVelocity*)action, pg);
							break;
						}
						case 12:
						{
							ExecuteMove((PAMove*)action, pg);
							break;
						}
						case 13:
						{
							ExecuteOrbitLine((PAOrbitLine*)action, pg);
							break;
						}
						case 14:
						{
							ExecuteOrbitPoint((PAOrbitPoint*)action, pg);
							break;
						}
						case 15:
						{
							ExecuteRandomAccel((PARandomAccel*)action, pg);
							break;
						}
						case 16:
						{
							ExecuteRandomDisplace((PARandomDisplace*)action, pg);
							break;
						}
						case 17:
						{
							ExecuteRandomVelocity((PARandomVelocity*)action, pg);
							break;
						}
						case 18:
						{
							ExecuteRestore((PARestore*)action, pg);
							break;
						}
						case 19:
						{
							ExecuteSink((PASink*)action, pg);
							break;
						}
						case 20:
						{
							ExecuteSinkVelocity((PASinkVelocity*)action, pg);
							break;
						}
						case 21:
						{
							ExecuteSource((PASource*)action, pg);
							break;
						}
						case 22:
						{
							ExecuteSpeedLimit((PASpeedLimit*)action, pg);
							break;
						}
						case 23:
						{
							ExecuteTargetColor((PATargetColor*)action, pg);
							break;
						}
						case 24:
						{
							ExecuteTargetSize((PATargetSize*)action, pg);
							break;
						}
						case 25:
						{
							ExecuteTargetVelocity((PATargetVelocity*)action, pg);
							break;
						}
						case 26:
						{
							ExecuteVortex((PAVortex*)action, pg);
							break;
						}
						}
						// Records sit 396 bytes apart whatever their type, so the walk advances by
						// this fixed stride even for skipped codes. Example: the third record
						// begins at apa + 792.
						action = (PAHeader*)((byte*)action + 396);
						remaining--;
					}
					while (remaining != 0);
				}
			}
		}

		internal static unsafe Particle* ParticleInit(Particle* particle)
		{
			return particle;
		}

		/// <summary>
		/// Frees groups p_group_num through p_group_num + p_group_count − 1 with deleteArray and
		/// clears their slots. Nothing happens when p_group_num is negative, when the range would
		/// run past groupTableSize, or when the count is zero or less.
		/// </summary>
		internal static unsafe void pDeleteParticleGroups(int p_group_num, int p_group_count)
		{
			int index;
			if (p_group_num >= 0)
			{
				// Example: p_group_num 2 and p_group_count 3 give end 5, which covers slots 2, 3
				// and 4.
				int end = p_group_count + p_group_num;
				if (end <= groupTableSize)
				{
					index = p_group_num;
					if (p_group_num < end)
					{
						do
						{
							void* ptr = (void*)(*(int*)((byte*)groupTable + index * 4));
							// The walk stops at the first empty slot, so any group after a gap in
							// the range stays allocated.
							if (ptr == null)
							{
								break;
							}
							deleteArray(ptr);
							*(int*)((byte*)groupTable + index * 4) = 0;
							index += 1;
						}
						while (index < end);
					}
				}
			}
		}

		/// <summary>
		/// Several string helpers have empty bodies: StringValueRelease, StringValueDestroy,
		/// BufferDestroy, PairSwap, BufferInit and StringValueInit. The GetAllocator and
		/// GetPairAllocator variants return their argument cast to an allocator pointer.
		/// </summary>
		internal static unsafe void StringValueRelease(std._Compressed_pair* pair)
		{
		}

		internal static unsafe void StringValueDestroy(std._String_val* value)
		{
		}

		internal static unsafe std.allocator* GetAllocator(std.basic_string* str)
		{
			return (std.allocator*)str;
		}

		internal static unsafe std.allocator* GetAllocatorConst(std.basic_string* str)
		{
			return (std.allocator*)str;
		}

		internal static unsafe void BufferDestroy(std._String_val._Bxty* buffer)
		{
		}

		internal static unsafe std.allocator* AllocatorCopy(std.allocator* allocator, std.allocator* _Al)
		{
			return allocator;
		}

		[SpecialName]
		internal static unsafe std.allocator* AllocatorConvert(std.allocator* allocator, std.allocator* source)
		{
			return allocator;
		}

		internal static unsafe std.allocator* GetPairAllocator(std._Compressed_pair* pair)
		{
			return (std.allocator*)pair;
		}

		internal static unsafe std.allocator* GetPairAllocatorConst(std._Compressed_pair* pair)
		{
			return (std.allocator*)pair;
		}

		internal static unsafe void PairSwap(std.basic_string* str, std.basic_string* _Right)
		{
		}

		internal static unsafe void BufferInit(std._String_val._Bxty* buffer)
		{
		}

		internal static unsafe void StringValueInit(std._String_val* value)
		{
		}

		/// <summary>
		/// Reads the unsigned 32-bit value at offset 20 and reports whether it exceeds 15. A value
		/// of 15 gives false and 16 gives true.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal static unsafe bool IsLargeString(std._String_val* value)
		{
			return (uint)*(int*)((byte*)value + 20) > 15u;
		}

		internal static unsafe void CharAssign(sbyte* _Left, sbyte* _Right)
		{
			*_Left = *_Right;
		}

		/// <summary>
		/// Returns a pointer to the larger value, and _Left on a tie. MinOf below also returns
		/// _Left on a tie, because *_Right &gt;= *_Left then holds.
		/// </summary>
		internal static unsafe uint* MaxOf(uint* _Left, uint* _Right)
		{
			return (*_Left < *_Right) ? _Right : _Left;
		}

		internal static unsafe uint* MinOf(uint* _Left, uint* _Right)
		{
			return (*_Right >= *_Left) ? _Left : _Right;
		}

		internal static unsafe std.allocator* ForwardAllocator(std.allocator* _Arg)
		{
			return _Arg;
		}

		internal static unsafe std._String_val* ForwardStringValue(std._String_val* _Val)
		{
			return _Val;
		}

		/// <summary>
		/// Copies a single four-byte pointer value. PointerConstruct does the same.
		/// </summary>
		internal static unsafe void PointerAssign(sbyte** _Obj, sbyte** source)
		{
			*(int*)_Obj = *(int*)source;
		}

		internal static unsafe sbyte* UnfancyPointer(sbyte* _Ptr)
		{
			return _Ptr;
		}

		internal static unsafe void PointerDestroy(sbyte** _Obj)
		{
		}

		/// <summary>
		/// Reports int.MaxValue, while AllocatorMaxSize reports uint.MaxValue.
		/// </summary>
		internal static unsafe uint StringMaxSize(std.basic_string* str)
		{
			return int.MaxValue;
		}

		internal static unsafe uint AllocatorMaxSize(std.allocator* allocator)
		{
			return uint.MaxValue;
		}

		internal static unsafe std.allocator* SelectAllocator(std.allocator* _Arg)
		{
			return _Arg;
		}

		internal static unsafe sbyte* AllocateForCapacity(std.allocator* _Al, uint* _Capacity)
		{
			*(int*)_Capacity = *(int*)_Capacity + 1;
			uint count = (uint)(*(int*)_Capacity);
			void* result;
			if (count >= 4096U)
			{
				result = AllocateAligned(count);
			}
			else if (count != 0U)
			{
				result = @new(count);
			}
			else
			{
				result = null;
			}
			*(int*)_Capacity = *(int*)_Capacity - 1;
			return (sbyte*)result;
		}

		internal static unsafe void PointerConstruct(sbyte** _Obj, sbyte** source)
		{
			*(int*)_Obj = *(int*)source;
		}

		internal static unsafe sbyte** MovePointer(sbyte** _Val)
		{
			return _Val;
		}

		internal static unsafe sbyte** ForwardPointer(sbyte** _Arg)
		{
			return _Arg;
		}

		/// <summary>
		/// Uses the same tiering as AllocateBytes, applied to the count read through _Count, which
		/// is not modified.
		/// </summary>
		internal static unsafe sbyte* AllocateCount(std.allocator* _Al, uint* _Count)
		{
			uint count = (uint)(*(int*)_Count);
			void* result;
			if (count >= 4096U)
			{
				result = AllocateAligned(count);
			}
			else if (count != 0U)
			{
				result = @new(count);
			}
			else
			{
				result = null;
			}
			return (sbyte*)result;
		}

		internal static unsafe sbyte** ForwardPointerRef(sbyte** _Arg)
		{
			return _Arg;
		}

		internal static unsafe sbyte* AllocateChars(std.allocator* allocator, uint _Count)
		{
			void* result;
			if (_Count >= 4096U)
			{
				result = AllocateAligned(_Count);
			}
			else if (_Count != 0U)
			{
				result = @new(_Count);
			}
			else
			{
				result = null;
			}
			return (sbyte*)result;
		}

		internal static unsafe void* AllocateBytes(uint _Bytes)
		{
			void* result;
			if (_Bytes >= 4096U)
			{
				result = AllocateAligned(_Bytes);
			}
			else if (_Bytes != 0U)
			{
				result = @new(_Bytes);
			}
			else
			{
				result = null;
			}
			return result;
		}

		internal static uint GetSizeOfCount(uint _Count)
		{
			return _Count;
		}

		/// <summary>
		/// Over-allocates by 35 bytes and rounds the returned address up to a multiple of 32. It
		/// stores the raw block address in the four bytes just before the aligned address, so the
		/// block can be recovered later.
		/// </summary>
		internal static unsafe void* AllocateAligned(uint _Bytes)
		{
			uint paddedSize = _Bytes + 35;
			// An unsigned wrap makes paddedSize smaller than or equal to _Bytes. Such a size goes
			// to ThrowBadArrayNewLength() instead of being allocated short.
			if (paddedSize <= _Bytes)
			{
				ThrowBadArrayNewLength();
			}
			uint block = (uint)@new(paddedSize);
			void* result;
			if (block != 0U)
			{
				// Adding 35 and clearing the low five bits gives the first 32-byte boundary at
				// least 4 bytes past block. Example: block 1000 gives 1035 masked down to 1024,
				// and 1000 is stored at 1020. The 35 spare bytes keep 1024 + _Bytes inside the
				// block.
				uint aligned = (block + 35) & 4294967264U;
				*(int*)(aligned - 4L) = (int)block;
				result = (void*)aligned;
			}
			else
			{
				// A null block does not fall through silently: _invalid_parameter_noinfo_noreturn
				// is called, and null is returned only if that call comes back.
				_invalid_parameter_noinfo_noreturn();
				result = null;
			}
			return result;
		}

		/// <summary>
		/// The float math wrappers below widen to double, call System.Math and narrow the result
		/// back to float. fabsf and fabs instead use the float overload of Math.Abs directly.
		/// </summary>
		internal static float sqrtf(float _X)
		{
			return (float)Math.Sqrt((double)_X);
		}

		/// <summary>
		/// Stores x, y and z at offsets 0, 4 and 8, the layout that every vector helper here reads.
		/// </summary>
		internal static unsafe pVector* VectorInit(pVector* v, float ax, float ay, float az)
		{
			*(float*)v = ax;
			*(float*)((byte*)v + sizeof(float)) = ay;
			*(float*)((byte*)v + 2 * sizeof(float)) = az;
			return v;
		}

		/// <summary>
		/// Scales v to unit length in place and returns the reciprocal of its original length.
		/// Example: (3, 0, 4) has length 5, so it becomes (0.6, 0, 0.8) and 0.2 is returned. A zero
		/// vector gives an infinite reciprocal, and each component becomes NaN from 0 times
		/// infinity.
		/// </summary>
		internal static unsafe float Normalize(pVector* v)
		{
			float y = *(float*)((byte*)v + sizeof(float));
			float x = *(float*)v;
			float z = *(float*)((byte*)v + 2 * sizeof(float));
			float inverseLength = (float)(1.0 / (float)Math.Sqrt((float)((double)x * x + (double)y * y + (double)z * z)));
			*(float*)v = (float)((double)x * inverseLength);
			*(float*)((byte*)v + sizeof(float)) = (float)((double)y * inverseLength);
			*(float*)((byte*)v + 2 * sizeof(float)) = (float)((double)z * inverseLength);
			return inverseLength;
		}

		/// <summary>
		/// Appends one particle at the next free slot and raises the count. When the count already
		/// equals the capacity stored at offset 4, it returns false and writes nothing.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal static unsafe bool AddParticle(ParticleGroup* group, pVector* pos, pVector* posB, pVector* size, pVector* vel, pVector* color,
			float alpha, float age)
		{
			int count = *(int*)group;
			if (count >= *(int*)((byte*)group + 4))
			{
				return false;
			}
			// Slots start after the 12-byte header and are 80 bytes each. Example: with 2 live
			// particles, the new one goes at byte 172 of the group. vel is written at offset 36
			// and again at offset 48; alpha and age fill offsets 72 and 76.
			byte* particle = (byte*)group + count * 80 + 12;
			*(float*)particle = *(float*)pos;
			*(float*)(particle + 4) = *(float*)((byte*)pos + 4);
			*(float*)(particle + 8) = *(float*)((byte*)pos + 8);
			*(float*)(particle + 12) = *(float*)posB;
			*(float*)(particle + 16) = *(float*)((byte*)posB + 4);
			*(float*)(particle + 20) = *(float*)((byte*)posB + 8);
			*(float*)(particle + 24) = *(float*)size;
			*(float*)(particle + 28) = *(float*)((byte*)size + 4);
			*(float*)(particle + 32) = *(float*)((byte*)size + 8);
			*(float*)(particle + 36) = *(float*)vel;
			*(float*)(particle + 40) = *(float*)((byte*)vel + 4);
			*(float*)(particle + 44) = *(float*)((byte*)vel + 8);
			*(float*)(particle + 48) = *(float*)vel;
			*(float*)(particle + 52) = *(float*)((byte*)vel + 4);
			*(float*)(particle + 56) = *(float*)((byte*)vel + 8);
			*(float*)(particle + 60) = *(float*)color;
			*(float*)(particle + 64) = *(float*)((byte*)color + 4);
			*(float*)(particle + 68) = *(float*)((byte*)color + 8);
			*(float*)(particle + 72) = alpha;
			*(float*)(particle + 76) = age;
			*(int*)group = count + 1;
			return true;
		}

		/// <summary>
		/// Squares in double precision, then narrows back to float. FSquare is identical.
		/// </summary>
		internal static float Square(float f)
		{
			double value = (double)f;
			return (float)(value * value);
		}

		/// <summary>
		/// The Init functions for action records return their argument unchanged and write no
		/// fields.
		/// </summary>
		internal static unsafe PAAvoid* InitAvoid(PAAvoid* action)
		{
			return action;
		}

		internal static unsafe PABounce* InitBounce(PABounce* action)
		{
			return action;
		}

		internal static unsafe PADamping* InitDamping(PADamping* action)
		{
			return action;
		}

		internal static unsafe PAExplosion* InitExplosion(PAExplosion* action)
		{
			return action;
		}

		internal static unsafe PAGravity* InitGravity(PAGravity* action)
		{
			return action;
		}

		internal static unsafe PAJet* InitJet(PAJet* action)
		{
			return action;
		}

		/// <summary>
		/// Performs the same 68-byte field-by-field copy as DomainCopy.
		/// </summary>
		internal static unsafe pDomain* DomainAssign(pDomain* dest, pDomain* source)
		{
			*(int*)dest = *(int*)source;
			*(float*)((byte*)dest + 4) = *(float*)((byte*)source + 4);
			*(float*)((byte*)dest + 4 + sizeof(float)) = *(float*)((byte*)source + 4 + sizeof(float));
			*(float*)((byte*)dest + 4 + 2 * sizeof(float)) = *(float*)((byte*)source + 4 + 2 * sizeof(float));
			*(float*)((byte*)dest + 16) = *(float*)((byte*)source + 16);
			*(float*)((byte*)dest + 16 + sizeof(float)) = *(float*)((byte*)source + 16 + sizeof(float));
			*(float*)((byte*)dest + 16 + 2 * sizeof(float)) = *(float*)((byte*)source + 16 + 2 * sizeof(float));
			*(float*)((byte*)dest + 28) = *(float*)((byte*)source + 28);
			*(float*)((byte*)dest + 28 + sizeof(float)) = *(float*)((byte*)source + 28 + sizeof(float));
			*(float*)((byte*)dest + 28 + 2 * sizeof(float)) = *(float*)((byte*)source + 28 + 2 * sizeof(float));
			*(float*)((byte*)dest + 40) = *(float*)((byte*)source + 40);
			*(float*)((byte*)dest + 40 + sizeof(float)) = *(float*)((byte*)source + 40 + sizeof(float));
			*(float*)((byte*)dest + 40 + 2 * sizeof(float)) = *(float*)((byte*)source + 40 + 2 * sizeof(float));
			*(float*)((byte*)dest + 52) = *(float*)((byte*)source + 52);
			*(float*)((byte*)dest + 56) = *(float*)((byte*)source + 56);
			*(float*)((byte*)dest + 60) = *(float*)((byte*)source + 60);
			*(float*)((byte*)dest + 64) = *(float*)((byte*)source + 64);
			return dest;
		}

		internal static unsafe PAOrbitLine* InitOrbitLine(PAOrbitLine* action)
		{
			return action;
		}

		internal static unsafe PAOrbitPoint* InitOrbitPoint(PAOrbitPoint* action)
		{
			return action;
		}

		internal static unsafe PARandomAccel* InitRandomAccel(PARandomAccel* action)
		{
			return action;
		}

		internal static unsafe PARandomDisplace* InitRandomDisplace(PARandomDisplace* action)
		{
			return action;
		}

		internal static unsafe PARandomVelocity* InitRandomVelocity(PARandomVelocity* action)
		{
			return action;
		}

		internal static unsafe PASink* InitSink(PASink* action)
		{
			return action;
		}

		internal static unsafe PASinkVelocity* InitSinkVelocity(PASinkVelocity* action)
		{
			return action;
		}

		internal static unsafe PASource* InitSource(PASource* action)
		{
			return action;
		}

		internal static unsafe PATargetColor* InitTargetColor(PATargetColor* action)
		{
			return action;
		}

		internal static unsafe PATargetSize* InitTargetSize(PATargetSize* action)
		{
			return action;
		}

		internal static unsafe PATargetVelocity* InitTargetVelocity(PATargetVelocity* action)
		{
			return action;
		}

		internal static unsafe PAVortex* InitVortex(PAVortex* action)
		{
			return action;
		}

		/// <summary>
		/// Returns _Where and ignores the size and the tag, like the other placement overloads.
		/// </summary>
		internal static unsafe void* @new(uint _Size, void* _Where, e.__clr_placement_new_t _Tag)
		{
			return _Where;
		}

		internal static float cosf(float _X)
		{
			return (float)Math.Cos((double)_X);
		}

		internal static float expf(float _X)
		{
			return (float)Math.Exp((double)_X);
		}

		internal static float fabsf(float _X)
		{
			return Math.Abs(_X);
		}

		internal static float floorf(float _X)
		{
			return (float)Math.Floor((double)_X);
		}

		internal static float logf(float _X)
		{
			return (float)Math.Log((double)_X);
		}

		internal static float sinf(float _X)
		{
			return (float)Math.Sin((double)_X);
		}

		internal static float exp(float _Xx)
		{
			return (float)Math.Exp((double)_Xx);
		}

		internal static float fabs(float _Xx)
		{
			return Math.Abs(_Xx);
		}

		internal static float floor(float _Xx)
		{
			return (float)Math.Floor((double)_Xx);
		}

		/// <summary>
		/// Euclidean length: the sum of squares is formed in double, narrowed to float, then
		/// square-rooted. Length2 returns the same sum without the root, which ExecuteSpeedLimit
		/// compares against squared limits.
		/// </summary>
		internal static unsafe float Length(pVector* v)
		{
			double y = *(float*)((byte*)v + sizeof(float));
			double x = *(float*)v;
			double z = *(float*)((byte*)v + 2 * sizeof(float));
			return (float)Math.Sqrt((float)(x * x + y * y + z * z));
		}

		internal static unsafe float Length2(pVector* v)
		{
			double y = *(float*)((byte*)v + sizeof(float));
			double x = *(float*)v;
			double z = *(float*)((byte*)v + 2 * sizeof(float));
			return (float)(x * x + y * y + z * z);
		}

		/// <summary>
		/// Dot product. Each product and the sum are formed in double and narrowed once at the end.
		/// </summary>
		internal static unsafe float Dot(pVector* left, pVector* right)
		{
			return (float)((double)*(float*)((byte*)right + sizeof(float)) * *(float*)((byte*)left + sizeof(float)) +
			       (double)*(float*)right * *(float*)left +
			       (double)*(float*)((byte*)right + 2 * sizeof(float)) * *(float*)((byte*)left + 2 * sizeof(float)));
		}

		/// <summary>
		/// Scale, Divide, Add and Subtract write into result and do not modify their inputs unless
		/// result is one of them.
		/// </summary>
		internal static unsafe pVector* Scale(pVector* source, pVector* result, float s)
		{
			*(float*)result = (float)((double)*(float*)source * s);
			*(float*)((byte*)result + sizeof(float)) = (float)((double)*(float*)((byte*)source + sizeof(float)) * s);
			*(float*)((byte*)result + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)source + 2 * sizeof(float)) * s);
			return result;
		}

		/// <summary>
		/// Multiplies by the reciprocal of s instead of dividing each component. A zero s gives an
		/// infinite reciprocal, so nonzero components become infinite and zero components become
		/// NaN.
		/// </summary>
		internal static unsafe pVector* Divide(pVector* source, pVector* result, float s)
		{
			float inverse = (float)(1.0 / s);
			*(float*)result = (float)((double)*(float*)source * inverse);
			*(float*)((byte*)result + sizeof(float)) = (float)((double)*(float*)((byte*)source + sizeof(float)) * inverse);
			*(float*)((byte*)result + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)source + 2 * sizeof(float)) * inverse);
			return result;
		}

		internal static unsafe pVector* Add(pVector* left, pVector* result, pVector* right)
		{
			*(float*)result = (float)((double)*(float*)right + *(float*)left);
			*(float*)((byte*)result + sizeof(float)) = (float)((double)*(float*)((byte*)right + sizeof(float)) + *(float*)((byte*)left + sizeof(float)));
			*(float*)((byte*)result + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)right + 2 * sizeof(float)) + *(float*)((byte*)left + 2 * sizeof(float)));
			return result;
		}

		/// <summary>
		/// Computes left − right per component. Note the argument order: left, result, right.
		/// </summary>
		internal static unsafe pVector* Subtract(pVector* left, pVector* result, pVector* right)
		{
			*(float*)result = (float)((double)*(float*)left - *(float*)right);
			*(float*)((byte*)result + sizeof(float)) = (float)((double)*(float*)((byte*)left + sizeof(float)) - *(float*)((byte*)right + sizeof(float)));
			*(float*)((byte*)result + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)left + 2 * sizeof(float)) - *(float*)((byte*)right + 2 * sizeof(float)));
			return result;
		}

		/// <summary>
		/// The Assign forms update left, or v, in place and return it for chaining.
		/// </summary>
		internal static unsafe pVector* AddAssign(pVector* left, pVector* right)
		{
			*(float*)left = (float)((double)*(float*)right + *(float*)left);
			*(float*)((byte*)left + sizeof(float)) = (float)((double)*(float*)((byte*)right + sizeof(float)) + *(float*)((byte*)left + sizeof(float)));
			*(float*)((byte*)left + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)right + 2 * sizeof(float)) + *(float*)((byte*)left + 2 * sizeof(float)));
			return left;
		}

		internal static unsafe pVector* SubtractAssign(pVector* left, pVector* right)
		{
			*(float*)left = (float)((double)*(float*)left - *(float*)right);
			*(float*)((byte*)left + sizeof(float)) = (float)((double)*(float*)((byte*)left + sizeof(float)) - *(float*)((byte*)right + sizeof(float)));
			*(float*)((byte*)left + 2 * sizeof(float)) = (float)((double)*(float*)((byte*)left + 2 * sizeof(float)) - *(float*)((byte*)right + 2 * sizeof(float)));
			return left;
		}

		internal static unsafe pVector* MultiplyAssign(pVector* v, float s)
		{
			*(float*)v = (float)((double)*(float*)v * s);
			*(float*)((byte*)v + sizeof(float)) = (float)((double)*(float*)((byte*)v + sizeof(float)) * s);
			*(float*)((byte*)v + 2 * sizeof(float)) = (float)((double)s * *(float*)((byte*)v + 2 * sizeof(float)));
			return v;
		}

		/// <summary>
		/// Cross product left × right, written into result. Example: left (1, 0, 0) and right (0,
		/// 1, 0) give (0, 0, 1).
		/// </summary>
		internal static unsafe pVector* Cross(pVector* left, pVector* result, pVector* right)
		{
			float rightZ = *(float*)((byte*)right + 2 * sizeof(float));
			float leftY = *(float*)((byte*)left + sizeof(float));
			float rightY = *(float*)((byte*)right + sizeof(float));
			float leftZ = *(float*)((byte*)left + 2 * sizeof(float));
			*(float*)result = (float)((double)leftY * rightZ - (double)leftZ * rightY);
			float rightX = *(float*)right;
			float leftX = *(float*)left;
			*(float*)((byte*)result + sizeof(float)) = (float)((double)rightX * leftZ - (double)leftX * rightZ);
			*(float*)((byte*)result + 2 * sizeof(float)) = (float)((double)leftX * rightY - (double)rightX * leftY);
			return result;
		}

		/// <summary>
		/// Removes slot i by shrinking the count and copying the last live particle over it, so
		/// particle order is not kept. When i is the last slot, it copies onto itself.
		/// </summary>
		internal static unsafe void RemoveParticle(ParticleGroup* group, int i)
		{
			*(int*)group = *(int*)group - 1;
			int last = *(int*)group;
			ParticleCopy((Particle*)((byte*)group + i * 80 + 12), (Particle*)((byte*)group + last * 80 + 12));
		}

		internal static float FSquare(float f)
		{
			double value = (double)f;
			return (float)(value * value);
		}

		/// <summary>
		/// Fills v with three independent values from rand, each divided by 32767. The components
		/// fall between 0 and 1 when rand stays within 0 to 32767.
		/// </summary>
		internal static unsafe pVector* RandomVector(pVector* v)
		{
			float x = (float)((float)rand() / 32767.0);
			float y = (float)((float)rand() / 32767.0);
			float z = (float)((float)rand() / 32767.0);
			*(float*)v = x;
			*(float*)((byte*)v + sizeof(float)) = y;
			*(float*)((byte*)v + 2 * sizeof(float)) = z;
			return v;
		}

		/// <summary>
		/// Returns a random value spread on both sides of zero, with a width proportional to sigma.
		/// A sigma of 0 returns 0 at once, without calling rand.
		/// </summary>
		internal static float NormalRandom(float sigma)
		{
			if (sigma == 0f)
			{
				return 0f;
			}
			float value;
			double offset;
			// Rejection loop: value is drawn as −log(u) for a uniform u. It is kept only when a
			// second uniform draw does not exceed exp(−(value − 1)²/2); otherwise both draws
			// repeat.
			do
			{
				value = -(float)Math.Log((double)(float)((float)rand() / 32767.0));
				float shifted = value - 1f;
				offset = (double)shifted;
			} while ((float)rand() / 32767.0 > (float)Math.Exp((double)(-(float)(offset * offset) * 0.5f)));
			// One more rand call picks the sign from its lowest bit, and the result is then scaled
			// by sigma and a fixed factor.
			if ((rand() & 1) != 0)
			{
				return (float)((double)value * sigma * 1.2539185285568237);
			}
			return (float)((double)(-value) * sigma * 1.2539185285568237);
		}

		/// <summary>
		/// Passes the int at offset 4 of the action to pCallActionList. The current group is not
		/// passed along.
		/// </summary>
		internal static unsafe void ExecuteCallActionList(PACallActionList* action, ParticleGroup* pg)
		{
			pCallActionList(*(int*)((byte*)action + 4));
		}

		/// <summary>
		/// The byte at offset 4 enables copying each particle's position (offsets 0 to 11) into
		/// offsets 12 to 23. The byte at offset 5 enables copying its velocity (36 to 47) into
		/// offsets 48 to 59. Either, both or neither copy can run.
		/// </summary>
		internal static unsafe void ExecuteCopyVertexB(PACopyVertexB* action, ParticleGroup* pg)
		{
			if (*((byte*)action + 4) != 0)
			{
				int index = 0;
				if (0 < *(int*)pg)
				{
					// pg + 32 is offset 20 of the first particle (12 header bytes plus 20). So
					// particle − 20 is its position x and particle − 8 is the x at offset 12.
					byte* particle = (byte*)pg + 32;
					do
					{
						*(float*)(particle - 8) = *(float*)(particle - 20);
						*(float*)(particle - 4) = *(float*)(particle - 16);
						*(float*)particle = *(float*)(particle - 12);
						index++;
						particle += 80;
					}
					while (index < *(int*)pg);
				}
			}
			if (*((byte*)action + 5) != 0)
			{
				int index = 0;
				if (0 < *(int*)pg)
				{
					// pg + 64 is offset 52 of the first particle. So particle − 16 is the velocity
					// x at 36 and particle − 4 is the x at 48.
					byte* particle = (byte*)pg + 64;
					do
					{
						*(float*)(particle - 4) = *(float*)(particle - 16);
						*(float*)particle = *(float*)(particle - 12);
						*(float*)(particle + 4) = *(float*)(particle - 8);
						index++;
						particle += 80;
					}
					while (index < *(int*)pg);
				}
			}
		}

		/// <summary>
		/// When the byte at offset 8 is 1, removes particles whose age is below the limit at offset
		/// 4. When that byte is 0, removes those at or above the limit. Any other byte value
		/// removes none.
		/// </summary>
		internal static unsafe void ExecuteKillOld(PAKillOld* action, ParticleGroup* pg)
		{
			// The walk runs from the last particle down, so the particle swapped into a freed slot
			// has already been checked. Example: with 3 particles it visits 2, 1, 0.
			int index = *(int*)pg - 1;
			if (index >= 0)
			{
				float* ageLimit = (float*)((byte*)action + 4);
				byte* killLessThan = (byte*)action + 8;
				int offset = index * 80;
				do
				{
					// pg + offset + 88 is the age field: 12 header bytes plus 76 into the slot.
					int younger = (*(float*)((byte*)pg + offset + 88) < *ageLimit) ? 1 : 0;
					if ((*killLessThan ^ younger) == 0)
					{
						*(int*)pg = *(int*)pg - 1;
						int last = *(int*)pg;
						ParticleCopy((Particle*)((byte*)pg + offset + 12), (Particle*)((byte*)pg + last * 80 + 12));
					}
					index--;
					offset -= 80;
				}
				while (index >= 0);
			}
		}

		internal static unsafe void ExecuteRestore(PARestore* action, ParticleGroup* pg)
		{
			// The float at offset 4 counts down by timeStep on every call, whichever branch runs.
			float timeLeft = *(float*)((byte*)action + 4);
			if (timeLeft <= 0f)
			{
				// Countdown expired: each position (offsets 0 to 11) is overwritten with the
				// values at offsets 12 to 23, and the velocity at 36 to 47 is set to zero.
				// particle starts at pg + 32, which is offset 20 of the first slot.
				int index = 0;
				if (0 < *(int*)pg)
				{
					byte* particle = (byte*)pg + 32;
					do
					{
						*(float*)(particle - 20) = *(float*)(particle - 8);
						*(float*)(particle - 16) = *(float*)(particle - 4);
						*(float*)(particle - 12) = *(float*)particle;
						*(float*)(particle + 16) = 0f;
						*(float*)(particle + 20) = 0f;
						*(float*)(particle + 24) = 0f;
						index++;
						particle += 80;
					}
					while (index < *(int*)pg);
				}
			}
			else
			{
				// Otherwise the velocity is steered toward the second position with two factors.
				// scaleA = 2·timeStep/t² and scaleB = 3·timeStep²/t³. Example: t = 2 and timeStep =
				// 0.5 give scaleA = 0.25 and scaleB = 0.09375.
				float time = timeLeft;
				double timeSquared = (double)time * time;
				float scaleA = (float)(timeStep * 2.0 / timeSquared);
				double step = timeStep;
				float scaleB = (float)((float)(step * step) * 3.0 / (time * timeSquared));
				int index = 0;
				if (0 < *(int*)pg)
				{
					double twiceTime = time * 2.0;
					// velocity points at offset 36 of each slot. So velocity − 24 is the stored
					// position at offset 12, and velocity − 36 is the current position at offset
					// 0.
					byte* velocity = (byte*)pg + 48;
					do
					{
						float targetX = *(float*)(velocity - 24);
						float currentX = *(float*)velocity;
						float startX = *(float*)(velocity - 36);
						*(float*)velocity = (float)((double)(float)((targetX * 3.0 - currentX * twiceTime - startX * 3.0) * scaleA) +
						                (double)(float)(((double)currentX * time - targetX - targetX + startX + startX) * scaleB) + currentX);
						float targetY = *(float*)(velocity - 20);
						float currentY = *(float*)(velocity + 4);
						float startY = *(float*)(velocity - 32);
						*(float*)(velocity + 4) =
							(float)((double)(float)((targetY * 3.0 - currentY * twiceTime - startY * 3.0) * scaleA) +
							(double)(float)(((double)currentY * time - targetY - targetY + startY + startY) * scaleB) + currentY);
						float targetZ = *(float*)(velocity - 16);
						float currentZ = *(float*)(velocity + 8);
						float startZ = *(float*)(velocity - 28);
						*(float*)(velocity + 8) =
							(float)((double)(float)((targetZ * 3.0 - currentZ * twiceTime - startZ * 3.0) * scaleA) +
							(double)(float)(((double)currentZ * time - targetZ - targetZ + startZ + startZ) * scaleB) + currentZ);
						index++;
						velocity += 80;
					}
					while (index < *(int*)pg);
				}
			}
			*(float*)((byte*)action + 4) = (float)((double)*(float*)((byte*)action + 4) - (double)timeStep);
		}

		internal static unsafe void ExecuteSink(PASink* action, ParticleGroup* pg)
		{
			// Walks from the last particle down, so a particle moved into a freed slot has already
			// been tested.
			int index = *(int*)pg - 1;
			if (index >= 0)
			{
				pDomain* domain = (pDomain*)((byte*)action + 8);
				byte* killInside = (byte*)action + 4;
				do
				{
					Particle* particle = (Particle*)((byte*)pg + index * 80 + 12);
					uint inside = (uint)(DomainWithin(domain, (pVector*)particle) ? 1 : 0);
					// The particle is removed when the byte at offset 4 equals DomainWithin's
					// result for its position. The domain record starts at offset 8 of the action.
					if ((byte)(*killInside ^ inside) == 0)
					{
						*(int*)pg = *(int*)pg - 1;
						int last = *(int*)pg;
						ParticleCopy(particle, (Particle*)((byte*)pg + last * 80 + 12));
					}
					index--;
				}
				while (index >= 0);
			}
		}

		internal static unsafe void ExecuteSinkVelocity(PASinkVelocity* action, ParticleGroup* pg)
		{
			// Walks downward for the same reason as ExecuteSink.
			int index = *(int*)pg - 1;
			if (index >= 0)
			{
				pDomain* domain = (pDomain*)((byte*)action + 8);
				byte* killInside = (byte*)action + 4;
				do
				{
					byte* slot = (byte*)pg + index * 80;
					// Same rule as the position sink, but slot + 48 is the particle's velocity (12
					// + 36), so DomainWithin is applied to the velocity.
					uint inside = (uint)(DomainWithin(domain, (pVector*)(slot + 48)) ? 1 : 0);
					if ((byte)(*killInside ^ inside) == 0)
					{
						*(int*)pg = *(int*)pg - 1;
						int last = *(int*)pg;
						ParticleCopy((Particle*)(slot + 12), (Particle*)((byte*)pg + last * 80 + 12));
					}
					index--;
				}
				while (index >= 0);
			}
		}

		/// <summary>
		/// Clamps each velocity's magnitude into the range set by the floats at offsets 4 (minimum)
		/// and 8 (maximum), keeping its direction. A zero velocity stays zero, because it has no
		/// direction to scale.
		/// </summary>
		internal static unsafe void ExecuteSpeedLimit(PASpeedLimit* action, ParticleGroup* pg)
		{
			double minSpeed = (double)(*(float*)((byte*)action + 4));
			float minSquared = (float)(minSpeed * minSpeed);
			double maxSpeed = (double)(*(float*)((byte*)action + 8));
			float maxSquared = (float)(maxSpeed * maxSpeed);
			int index = 0;
			if (0 < *(int*)pg)
			{
				byte* velocity = (byte*)pg + 48;
				do
				{
					float speedSquared = Length2((pVector*)velocity);
					// Example: with minimum 2 and velocity (1, 0, 0), the squared speed 1 is below
					// 4, so the vector is multiplied by 2 / 1 and becomes (2, 0, 0). The maximum
					// test runs only when the minimum test did not apply.
					if (speedSquared < minSquared && speedSquared != 0f)
					{
						MultiplyAssign((pVector*)velocity, (float)((double)(*(float*)((byte*)action + 4)) / (double)(float)Math.Sqrt((double)speedSquared)));
					}
					else if (speedSquared > maxSquared)
					{
						MultiplyAssign((pVector*)velocity, (float)((double)(*(float*)((byte*)action + 8)) / (double)(float)Math.Sqrt((double)speedSquared)));
					}
					index++;
					velocity += 80;
				}
				while (index < *(int*)pg);
			}
		}

		/// <summary>
		/// Exception filter. A record whose first int differs from the constant below gets 0 and is
		/// not handled here. A matching record is stored as the current exception along with its
		/// context, and then terminate is called.
		/// </summary>
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
		internal static unsafe int CxxExceptionFilter(_EXCEPTION_POINTERS* pExPtrs)
		{
			// The first four bytes of the exception pointers hold the record pointer, and the next
			// four hold the context pointer.
			EHExceptionRecord* record = (EHExceptionRecord*)(void*)(*(int*)pExPtrs);
			if (*(int*)record != -529697949)
			{
				return 0;
			}
			*(int*)__current_exception() = (int)record;
			int context = *(int*)((byte*)pExPtrs + 4);
			*(int*)__current_exception_context() = context;
			terminate();
			return 0;
		}

		/// <summary>
		/// Calls __ehvec_dtor with the count converted to uint.
		/// </summary>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SecurityCritical]
		internal static unsafe void __ehvec_dtor(void* ptr, uint size, int count, delegate*<void*, void> destructor)
		{
			__ehvec_dtor(ptr, size, (uint)count, destructor);
		}

		internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
		{
			throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
		}

		internal static void ThrowModuleLoadException(string errorMessage)
		{
			throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
		}

		internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
		{
			throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
		}

		internal static void RegisterModuleUninitializer(EventHandler handler)
		{
			CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
		}

		/// <summary>
		/// Builds a Guid from the 16-byte layout: a 32-bit value, two 16-bit values, then eight
		/// single bytes.
		/// </summary>
		[SecuritySafeCritical]
		internal static unsafe Guid ToGuid(_GUID* guid)
		{
			Guid result = new Guid((uint)*(int*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
			return result;
		}

		/// <summary>
		/// Reports false while __scrt_native_dllmain_reason is 0 or 1, and true for every other
		/// value.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool __scrt_is_safe_for_managed_code()
		{
			uint reason = __scrt_native_dllmain_reason;
			switch (reason)
			{
			case 0U:
			case 1U:
				return false;
			}
			return true;
		}

		/// <summary>
		/// Keeps a boxed value alive and returns 0; cookie is never read.
		/// </summary>
		[SecuritySafeCritical]
		internal static unsafe int KeepAliveCallback(void* cookie)
		{
			GC.KeepAlive(int.MaxValue);
			return 0;
		}

		/// <summary>
		/// True in two cases. The first is when an exit list exists and per-process initialization
		/// is not in progress. The second is when the native stage has started, native
		/// initialization is not in progress, and the native startup state is back to
		/// uninitialized.
		/// </summary>
		[SecuritySafeCritical]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool NeedsCleanup()
		{
			return (HasProcessExitList() && !perProcessInitializing) || (NativeStageStarted() && !nativeInitializing && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool IsManagedInitialized()
		{
			return managedInitialized;
		}

		/// <summary>
		/// The Reset methods set each startup flag back to 0, false or NotStarted.
		/// </summary>
		internal static void ResetDomainInitialized()
		{
			domainInitialized = 0;
		}

		internal static void ResetUninitializeStarted()
		{
			uninitializeStarted = 0;
		}

		internal static void ResetDefaultDomainEntered()
		{
			defaultDomainEntered = false;
		}

		internal static void ResetInitializedPerAppDomain()
		{
			initializedPerAppDomain = CrtImplementationDetails.Progress.NotStarted;
		}

		internal static void ResetInitializedPerProcess()
		{
			initializedPerProcess = CrtImplementationDetails.Progress.NotStarted;
		}

		internal static void ResetInitializedVtables()
		{
			initializedVtables = CrtImplementationDetails.Progress.NotStarted;
		}

		internal static void ResetInitializedNative()
		{
			initializedNative = CrtImplementationDetails.Progress.NotStarted;
		}

		/// <summary>
		/// Stores the failure message before entering the default domain. If something throws
		/// afterwards, a caller that reads the handle with GetHandleString, as Initialize does,
		/// reports this text.
		/// </summary>
		[SecuritySafeCritical]
		internal static unsafe void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* support)
		{
			SetHandleString((StringHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
			EnterDefaultDomain();
		}

		/// <summary>
		/// Follows the same pattern: the message is set first, then DomainUnload is registered with
		/// the module uninitializer.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		internal static unsafe void RegisterUnloadHandler(CrtImplementationDetails.LanguageSupport* support)
		{
			SetHandleString((StringHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
			RegisterModuleUninitializer(new EventHandler(DomainUnload));
		}

		/// <summary>
		/// DomainUnload and Cleanup both call this before any last-domain teardown.
		/// </summary>
		[SecurityCritical]
		internal static void RunAppExitCallback()
		{
			_app_exit_callback();
		}

		/// <summary>
		/// Runs the exit callback, clears both in-progress flags and returns 0.
		/// </summary>
		[SecurityCritical]
		internal static unsafe int NativeExitCallback(void* cookie)
		{
			// _cexit runs only when startedNativeRuntime is set. Clearing startedNativeRuntime
			// afterwards keeps a second call from running it again.
			_exit_callback();
			perProcessInitializing = false;
			if (startedNativeRuntime)
			{
				_cexit();
				__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
				startedNativeRuntime = false;
			}
			nativeInitializing = false;
			return 0;
		}

		/// <summary>
		/// Does nothing unless domainInitialized is nonzero. The Interlocked.Exchange lets only the
		/// first caller through until ResetUninitializeStarted clears the flag.
		/// </summary>
		[SecurityCritical]
		[PrePrepareMethod]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		internal static void DomainUnload(object source, EventArgs arguments)
		{
			if (domainInitialized != 0 && Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
			{
				// Only the decrement of domainCount that reaches zero also runs
				// UninitializeLastDomain. Every caller still runs the app-exit callbacks first.
				bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
				RunAppExitCallback();
				if (lastDomain)
				{
					UninitializeLastDomain();
				}
			}
		}

		/// <summary>
		/// Undoes the domainCount increment from Initialize when startup fails. An Exception thrown
		/// during the teardown is rethrown as a nested module-load exception carrying both the
		/// original and the new error. A throw that is not an Exception passes null as the nested
		/// part.
		/// </summary>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SecurityCritical]
		[DebuggerStepThrough]
		internal static unsafe void Cleanup(CrtImplementationDetails.LanguageSupport* support, Exception innerException)
		{
			try
			{
				bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
				RunAppExitCallback();
				if (lastDomain)
				{
					UninitializeLastDomain();
				}
			}
			catch (Exception nestedException)
			{
				ThrowNestedModuleLoadException(innerException, nestedException);
			}
			catch
			{
				ThrowNestedModuleLoadException(innerException, null);
			}
		}

		/// <summary>
		/// Allocates the GCHandle that the message helpers read and write, and
		/// LanguageSupportDestroy frees it. Init must run before any SetHandleString or
		/// GetHandleString on the same support.
		/// </summary>
		[SecurityCritical]
		internal static unsafe CrtImplementationDetails.LanguageSupport* LanguageSupportInit(CrtImplementationDetails.LanguageSupport* support)
		{
			AllocHandle((StringHandle*)support);
			return support;
		}

		[SecurityCritical]
		internal static unsafe void LanguageSupportDestroy(CrtImplementationDetails.LanguageSupport* support)
		{
			FreeHandle((StringHandle*)support);
		}

		/// <summary>
		/// Startup entry: sets the generic failure text, counts this domain, then runs
		/// InitializeStages. On any failure, it undoes the count if the count was taken. It then
		/// throws a ModuleLoadException whose message is the text most recently stored in the
		/// handle.
		/// </summary>
		[SecurityCritical]
		[DebuggerStepThrough]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* support)
		{
			bool started = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				SetHandleString((StringHandle*)support, "The C++ module failed to load.\n");
				// The increment sits in the finally of an empty try inside a constrained region,
				// so nothing can interrupt between the increment and setting started. Cleanup
				// decrements only when the increment happened, which keeps domainCount balanced.
				RuntimeHelpers.PrepareConstrainedRegions();
				try
				{
				}
				finally
				{
					Interlocked.Increment(ref domainCount);
					started = true;
				}

				InitializeStages(support);
			}
			catch (Exception ex)
			{
				if (started)
				{
					Cleanup(support, ex);
				}
				ThrowModuleLoadException(GetHandleString((StringHandle*)support), ex);
			}
			catch
			{
				if (started)
				{
					Cleanup(support, null);
				}
				ThrowModuleLoadException(GetHandleString((StringHandle*)support), null);
			}
		}

		/// <summary>
		/// The first four bytes of the handle hold a GCHandle's IntPtr value, and the string is
		/// that handle's current target.
		/// </summary>
		[SecuritySafeCritical]
		internal static unsafe string GetHandleString(StringHandle* handle)
		{
			IntPtr value = new IntPtr(*(int*)handle);
			GCHandle gcHandle = (GCHandle)value;
			return (string)gcHandle.Target;
		}

		[SecurityCritical]
		[DebuggerStepThrough]
		internal static unsafe StringHandle* SetHandleString(StringHandle* handle, string value)
		{
			IntPtr pointer = new IntPtr(*(int*)handle);
			GCHandle gcHandle = (GCHandle)pointer;
			gcHandle.Target = value;
			return handle;
		}

		/// <summary>
		/// Frees the GCHandle and zeroes the stored value.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		internal static unsafe void FreeHandle(StringHandle* handle)
		{
			IntPtr value = new IntPtr(*(int*)handle);
			GCHandle gcHandle = (GCHandle)value;
			gcHandle.Free();
			*(int*)handle = 0;
		}

		/// <summary>
		/// Allocates a normal GCHandle with a null target and stores its value, cut to 32 bits, in
		/// the first four bytes.
		/// </summary>
		[SecuritySafeCritical]
		[DebuggerStepThrough]
		internal static unsafe StringHandle* AllocHandle(StringHandle* handle)
		{
			IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
			*(int*)handle = (int)intPtr.ToPointer();
			return handle;
		}

		/// <summary>
		/// Returns the boxed GCHandle rebuilt from lockHandle, or null when lockHandle is null.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		internal static unsafe ValueType GetLock()
		{
			if (lockHandle != null)
			{
				IntPtr value = new IntPtr(lockHandle);
				return (ValueType)GCHandle.FromIntPtr(value);
			}
			return null;
		}

		/// <summary>
		/// Clears lockHandle before AllocLockHandle stores a handle for value.
		/// </summary>
		[SecurityCritical]
		[DebuggerStepThrough]
		internal static unsafe void SetLock(object value)
		{
			lockHandle = null;
			AllocLockHandle(value);
		}

		[DebuggerStepThrough]
		[SecurityCritical]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool LockExists()
		{
			return GetLockObject() != null;
		}

		/// <summary>
		/// The first reference creates the lock object and resets the count, so the count is 1
		/// after that call. Example: three AddLockRef calls leave lockRefCount at 3, and the third
		/// RemoveLockRef frees the lock.
		/// </summary>
		[SecurityCritical]
		[DebuggerStepThrough]
		internal static void AddLockRef()
		{
			if (!LockExists())
			{
				SetLock(new object());
				lockRefCount = 0;
			}
			lockRefCount++;
		}

		[DebuggerStepThrough]
		[SecurityCritical]
		internal static void RemoveLockRef()
		{
			lockRefCount--;
			// The last release hands over to FreeLockHandle.
			if (lockRefCount == 0)
			{
				FreeLockHandle();
			}
		}

		/// <summary>
		/// EnterLock and ExitLock pass GetLockObject's result straight to Monitor. TryEnterLock and
		/// TryExitLock check LockExists first and return whether they acted.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		internal static void EnterLock()
		{
			Monitor.Enter(GetLockObject());
		}

		[SecurityCritical]
		[DebuggerStepThrough]
		internal static void ExitLock()
		{
			Monitor.Exit(GetLockObject());
		}

		[SecurityCritical]
		[DebuggerStepThrough]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool TryEnterLock()
		{
			bool result = false;
			if (LockExists())
			{
				EnterLock();
				result = true;
			}
			return result;
		}

		[DebuggerStepThrough]
		[SecurityCritical]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool TryExitLock()
		{
			bool result = false;
			if (LockExists())
			{
				ExitLock();
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Takes a reference, creating the lock if needed, and reports whether a lock object is now
		/// present. ReleaseLock drops the reference.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool EnsureLock()
		{
			AddLockRef();
			return LockExists();
		}

		[DebuggerStepThrough]
		[SecurityCritical]
		internal static void ReleaseLock()
		{
			RemoveLockRef();
		}

		/// <summary>
		/// Appends func to an exit list whose begin and end pointers are kept encoded and whose
		/// capacity in four-byte slots is *__pexit_list_size. Returns 0 on success, and −1 when
		/// func is null, when the lock does not exist, or when memory runs out.
		/// </summary>
		[SecurityCritical]
		internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e)
		{
			delegate*<void> registered = null;
			if (func == null)
			{
				return -1;
			}
			if (TryEnterLock())
			{
				try
				{
					try
					{
						void** begin = (void**)DecodePointer((void*)*(int*)__ponexitbegin_e);
						void** end = (void**)DecodePointer((void*)*(int*)__ponexitend_e);
						// used is the byte distance from begin to end. Shifting it right by 2
						// gives the number of registered entries.
						int used = (int)((nint)end - (nint)begin);
						// Grows the list when the entry count has reached the capacity. Example: a
						// capacity of 32 with 32 entries tests 31 < 32, so the list grows.
						if (*__pexit_list_size - 1U < (uint)used >> 2)
						{
							try
							{
								// Growth adds the smaller of the current byte size and 2048 bytes.
								// Example: capacity 32 is 128 bytes, grown to 256, and becomes 64
								// slots. Capacity 1000 is 4000 bytes, grown by 2048 to 6048, and
								// becomes 1512 slots.
								uint byteSize = *__pexit_list_size * 4U;
								uint growth = (byteSize < 2048U) ? byteSize : 2048U;
								IntPtr block = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(byteSize + growth)));
								end = (void**)((nint)block.ToPointer() + used);
								begin = (void**)block.ToPointer();
								uint listSize = *__pexit_list_size;
								uint increment = (512U < listSize) ? 512U : listSize;
								*__pexit_list_size = listSize + increment;
							}
							catch (OutOfMemoryException)
							{
								// Falls back to four more entries, 16 bytes, as the size records.
								IntPtr block = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(*__pexit_list_size * 4U + 16U)));
								// end is rebuilt from the new block plus its old offset from
								// begin, because ReAllocHGlobal may move the block.
								end = (void**)((nint)block.ToPointer() - (nint)begin + (nint)end);
								begin = (void**)block.ToPointer();
								*__pexit_list_size = *__pexit_list_size + 4U;
							}
						}
						*(int*)end = (int)(void*)func;
						// Each entry is a four-byte slot written through an int, so end advances
						// by 4 for each function.
						end = (void**)((nint)end + 4);
						// registered is set only after the store has succeeded. An
						// OutOfMemoryException caught below leaves it null, and the method then
						// returns −1.
						registered = func;
						*(int*)__ponexitbegin_e = (int)EncodePointer((void*)begin);
						*(int*)__ponexitend_e = (int)EncodePointer((void*)end);
					}
					catch (OutOfMemoryException)
					{
					}
				}
				finally
				{
					// The lock is released in the finally, whether registration succeeded or
					// threw.
					TryExitLock();
				}
				if (registered != null)
				{
					return 0;
				}
			}
			return -1;
		}

		/// <summary>
		/// Allocates 128 bytes, room for 32 four-byte slots, and sets the encoded begin and end
		/// pointers equal, which marks the list empty. Returns 1 only when EnsureLock succeeds;
		/// otherwise it returns 0 with nothing allocated.
		/// </summary>
		[SecurityCritical]
		[DebuggerStepThrough]
		internal static unsafe int _initatexit_m()
		{
			int result = 0;
			if (EnsureLock())
			{
				IntPtr block = Marshal.AllocHGlobal(128);
				__onexitbegin_m = (void**)EncodePointer(block.ToPointer());
				__onexitend_m = __onexitbegin_m;
				__exit_list_size_m = 32U;
				result = 1;
			}
			return result;
		}

		/// <summary>
		/// Does the same setup for the app-domain list, but returns 1 even when EnsureLock fails
		/// and nothing is allocated.
		/// </summary>
		[SecurityCritical]
		[DebuggerStepThrough]
		internal static unsafe int _initatexit_app_domain()
		{
			if (EnsureLock())
			{
				IntPtr source = Marshal.AllocHGlobal(128);
				__onexitbegin_app_domain = (void**)EncodePointer(source.ToPointer());
				__onexitend_app_domain = __onexitbegin_app_domain;
				__exit_list_size_app_domain = 32U;
			}
			return 1;
		}

		/// <summary>
		/// Finds the module through the ThisModule type, so tokens resolve against this module's
		/// metadata.
		/// </summary>
		[DebuggerStepThrough]
		internal static ModuleHandle GetThisModuleHandle()
		{
			return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
		}

		/// <summary>
		/// Treats the numeric value of methodToken as a metadata token, resolves it in this module
		/// and returns the method's native entry point.
		/// </summary>
		[DebuggerStepThrough]
		[SecurityCritical]
		internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
		{
			ModuleHandle moduleHandle = GetThisModuleHandle();
			RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
			IntPtr functionPointer = methodHandle.GetFunctionPointer();
			return (delegate*<void*>)functionPointer.ToPointer();
		}
	}
}
