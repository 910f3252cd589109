using System;
using ns;

/// <summary>
/// Uses the module as a caller would: a fountain of particles that fall, bounce on the floor
/// and die of age, run frame by frame.
/// </summary>
internal static unsafe class Program
{
	private const int Frames = 60;

	private static void Goodbye()
	{
		Console.WriteLine("exit: the process exit list ran");
	}

	private static void SetVector(byte* at, float x, float y, float z)
	{
		((float*)at)[0] = x;
		((float*)at)[1] = y;
		((float*)at)[2] = z;
	}

	/// <summary>
	/// A domain of the given kind whose first vector is (x, y, z); the caller sets the rest.
	/// </summary>
	private static byte* SetDomain(byte* at, int kind, float x, float y, float z)
	{
		*(int*)at = kind;
		SetVector(at + 4, x, y, z);
		return at;
	}

	private static void Main()
	{
		// The module has started itself: its tables are ready. Group 0 holds up to 200
		// particles: the count at 0, the capacity at 4, the particles from 12.
		int* group = (int*)Module1.newArray(12 + 80 * 200);
		group[0] = 0;
		group[1] = 200;
		Module1.groupTable[0] = (ParticleGroup*)group;

		// List 0: a header record (tag 0, action count at 4), then five 396-byte actions.
		byte* list = (byte*)Module1.newArray(396 * 6);
		for (int i = 0; i < 396 * 6; i++)
		{
			list[i] = 0;
		}
		*(int*)(list + 4) = 5;
		byte* source = list + 396;
		*(int*)source = 22;
		SetVector(SetDomain(source + 4, 2, -0.1f, 2f, -0.1f) + 16, 0.1f, 2.2f, 0.1f);
		SetDomain(source + 72, 0, 0f, 2f, 0f);
		SetDomain(source + 140, 0, 1f, 1f, 1f);
		*(float*)(SetDomain(source + 208, 5, 0f, 2f, 0f) + 52) = 0.5f;
		SetDomain(source + 276, 0, 1f, 1f, 1f);
		*(float*)(source + 344) = 50f;
		*(float*)(source + 348) = 1f;
		byte* gravity = source + 396;
		*(int*)gravity = 9;
		SetVector(gravity + 4, 0f, -9.8f, 0f);
		byte* bounce = gravity + 396;
		*(int*)bounce = 2;
		SetVector(SetDomain(bounce + 4, 4, 0f, 0f, 0f) + 16, 0f, 1f, 0f);
		*(float*)(bounce + 72) = 0.1f;
		*(float*)(bounce + 76) = 0.7f;
		*(int*)(bounce + 396) = 13;
		byte* killOld = bounce + 396 * 2;
		*(int*)killOld = 11;
		*(float*)(killOld + 4) = 2f;
		Module1.actionListTable[0] = (PAHeader*)list;

		fixed (void*** begin = &Module1.__onexitbegin_m, end = &Module1.__onexitend_m)
		fixed (uint* size = &Module1.__exit_list_size_m)
		{
			Module1._atexit_helper(&Goodbye, size, end, begin);
		}

		Module1.timeStep = 0.05f;
		Module1.currentGroup = 0;
		for (int frame = 1; frame <= Frames; frame++)
		{
			Module1.pCallActionList(0);
			float lowest = float.MaxValue;
			for (int i = 0; i < group[0]; i++)
			{
				lowest = Math.Min(lowest, *(float*)((byte*)group + 12 + 80 * i + 4));
			}
			float* first = (float*)((byte*)group + 12);
			Console.WriteLine($"frame {frame,2}: {group[0],3} particles, lowest y {lowest:F3}, particle 0 at ({first[0]:F2}, {first[1]:F2}, {first[2]:F2})");
		}

		Module1.pDeleteParticleGroups(0, 1);
		Module1.actionListTable[0] = null;
		Module1.deleteArray(list);
		Console.WriteLine("group 0 deleted: " + (Module1.GetGroupPtr(null, 0) == null));
	}
}
