using System;
using System.Runtime.CompilerServices;
using ns;

namespace Module1.Tests
{
	/// <summary>
	/// Mono runs a module initializer only in the first domain that touches the module, so each
	/// test makes sure its domain has run it, as the runtime does on load. Groups and lists are
	/// made as a caller makes them: newArray for the memory, then the table slot.
	/// </summary>
	public abstract unsafe class ModuleTest : IDisposable
	{
		protected ModuleTest()
		{
			StartModule();
		}

		internal static void StartModule()
		{
			RuntimeHelpers.RunModuleConstructor(typeof(ns.Module1).Module.ModuleHandle);
		}

		/// <summary>
		/// An empty group of capacity particles in group slot number.
		/// </summary>
		internal static ParticleGroup* MakeGroup(int number, int capacity)
		{
			int* group = (int*)ns.Module1.newArray((uint)(12 + 80 * capacity));
			group[0] = 0;
			group[1] = capacity;
			ns.Module1.groupTable[number] = (ParticleGroup*)group;
			return (ParticleGroup*)group;
		}

		/// <summary>
		/// A zeroed list of count actions in list slot number; gives the first action record.
		/// </summary>
		internal static byte* MakeList(int number, int count)
		{
			byte* list = (byte*)ns.Module1.newArray((uint)(396 * (count + 1)));
			for (int i = 0; i < 396 * (count + 1); i++)
			{
				list[i] = 0;
			}
			*(int*)(list + 4) = count;
			ns.Module1.actionListTable[number] = (PAHeader*)list;
			return list + 396;
		}

		/// <summary>
		/// A one-action list in slot 0; gives its record with the tag set.
		/// </summary>
		internal static byte* OneAction(int tag)
		{
			byte* action = MakeList(0, 1);
			*(int*)action = tag;
			return action;
		}

		internal static void RunList(int number = 0)
		{
			ns.Module1.currentGroup = 0;
			ns.Module1.pCallActionList(number);
		}

		internal static bool Add(ParticleGroup* group, float px, float py, float pz, float vx = 0, float vy = 0, float vz = 0)
		{
			float* v = stackalloc float[] { px, py, pz, vx, vy, vz, 1, 1, 1 };
			return ns.Module1.AddParticle(group, (pVector*)v, (pVector*)v, (pVector*)(v + 6), (pVector*)(v + 3), (pVector*)(v + 6), 1f, 0f);
		}

		/// <summary>
		/// Particle i's floats: position 0, second position 3, size 6, velocity 9, second
		/// velocity 12, colour 15, alpha 18, age 19.
		/// </summary>
		internal static float* P(ParticleGroup* group, int i)
		{
			return (float*)((byte*)group + 12 + 80 * i);
		}

		internal static void Set(byte* at, float x, float y, float z)
		{
			((float*)at)[0] = x;
			((float*)at)[1] = y;
			((float*)at)[2] = z;
		}

		/// <summary>
		/// Writes a domain at at: its kind, two vectors, then the floats at 52 and 56.
		/// </summary>
		internal static pDomain* Domain(byte* at, int kind, float x1 = 0, float y1 = 0, float z1 = 0, float x2 = 0, float y2 = 0, float z2 = 0, float radius = 0, float inner = 0)
		{
			*(int*)at = kind;
			Set(at + 4, x1, y1, z1);
			Set(at + 16, x2, y2, z2);
			*(float*)(at + 52) = radius;
			*(float*)(at + 56) = inner;
			return (pDomain*)at;
		}

		public void Dispose()
		{
			ns.Module1.pDeleteParticleGroups(0, 16);
			for (int i = 0; i < 16; i++)
			{
				ns.Module1.deleteArray(ns.Module1.actionListTable[i]);
				ns.Module1.actionListTable[i] = null;
			}
			ns.Module1.timeStep = 1f;
		}
	}
}
