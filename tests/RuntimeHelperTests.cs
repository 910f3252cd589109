/*
 * Calls the module's low-level helpers directly. These cover aligned allocation, string capacity,
 * GUID reading, token resolution, exception_ptr reference counts, array destruction and the C++
 * exception filter. The class does not derive from ModuleTest. The assembly attribute turns off
 * parallel runs, since every test class shares the module's statics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Module1.Tests
{
	public unsafe class RuntimeHelperTests
	{
		[Fact]
		public void AllocateAlignedGivesA32ByteAlignedBlockWithItsStartBelow()
		{
			byte* aligned = (byte*)ns.Module1.AllocateAligned(5000);
			Assert.Equal(0, (int)aligned % 32);
			// The int just below the aligned block holds the address of the allocation it came
			// from. Four bytes for that slot plus up to 31 bytes of padding put the start 4 to 35
			// bytes below.
			int block = *(int*)(aligned - 4);
			Assert.InRange((int)aligned - block, 4, 35);
			ns.Module1.deleteArray((void*)block);
		}

		[Fact]
		public void AllocateForCapacityAllocatesOneByteMoreAndGivesTheCapacityBack()
		{
			uint capacity = 15;
			// A request for capacity 15 returns a buffer and leaves the capacity at 15.
			sbyte* text = ns.Module1.AllocateForCapacity(null, &capacity);
			Assert.True(text != null);
			Assert.Equal(15u, capacity);
			capacity = 5000;
			sbyte* large = ns.Module1.AllocateForCapacity(null, &capacity);
			// A 5000-byte request comes back 32-byte aligned, like AllocateAligned.
			Assert.Equal(0, (int)large % 32);
			Assert.Equal(5000u, capacity);
		}

		[Fact]
		public void ToGuidReadsTheRawLayout()
		{
			Guid expected = Guid.NewGuid();
			byte[] raw = expected.ToByteArray();
			fixed (byte* bytes = raw)
			{
				Assert.Equal(expected, ns.Module1.ToGuid((_GUID*)bytes));
			}
		}

		[Fact]
		public void ResolveFunctionPointerCallsTheMethodOfTheToken()
		{
			// The method's metadata token goes in as the pointer value, and the test expects a
			// callable pointer back.
			int token = typeof(ns.Module1).GetMethod("MaxSize", BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;
			delegate*<void*> pointer = ns.Module1.ResolveFunctionPointer((delegate*<void*>)(void*)token);
			Assert.Equal(int.MaxValue, ((delegate*<int>)pointer)());
		}

		[Fact]
		public void ExceptionPtrCopySharesTheObjectAndCountsTheOwner()
		{
			int* refs = (int*)ns.Module1.@new(4);
			*refs = 1;
			// Here an exception_ptr is two ints: the object, then the pointer to its reference
			// count.
			int* source = stackalloc int[] { 1234, (int)refs };
			// The copy starts as −1, −1, so the test sees both ints overwritten.
			int* copy = stackalloc int[] { -1, -1 };
			ns.Module1.ExceptionPtrCopy((std.exception_ptr*)copy, (std.exception_ptr*)source);
			Assert.Equal(1234, copy[0]);
			Assert.Equal((int)refs, copy[1]);
			Assert.Equal(2, *refs);
			ns.Module1.ExceptionPtrDestroy((std.exception_ptr*)copy);
			Assert.Equal(1, *refs);
			// Destroying the copy lowers the count to 1 and clears the copy's count pointer.
			Assert.Equal(0, copy[1]);
			ns.Module1.ExceptionPtrDestroy((std.exception_ptr*)source);
		}

		private static readonly List<int> destroyed = new List<int>();

		private static void Destroy(void* element)
		{
			destroyed.Add(*(int*)element);
		}

		[Fact]
		public void EhvecDtorDestroysTheLastElementFirst()
		{
			destroyed.Clear();
			long* elements = stackalloc long[] { 10, 20, 30 };
			// There are three 8-byte elements, and Destroy records the first int of each, so the
			// order shows 30, 20, 10.
			ns.Module1.__ehvec_dtor(elements, 8u, 3, &Destroy);
			Assert.Equal(new[] { 30, 20, 10 }, destroyed);
		}

		[Fact]
		public void CxxExceptionFilterPassesOnARecordThatIsNotACppException()
		{
			int* record = stackalloc int[8];
			record[0] = unchecked((int)0xC0000005);
			// The pointers hold the record, then a zero context, and the test expects 0 for this
			// code.
			int* pointers = stackalloc int[] { (int)record, 0 };
			Assert.Equal(0, ns.Module1.CxxExceptionFilter((_EXCEPTION_POINTERS*)pointers));
		}
	}
}
