using System;

namespace ns
{
	internal partial class Module1
	{
		// The group table and its slot count (ParticleStateInit fills both).
		internal static unsafe ParticleGroup** groupTable;

		internal static int groupTableSize;

		// The action-list table and its slot count.
		internal static unsafe PAHeader** actionListTable;

		internal static int actionListTableSize;

		/// <summary>
		/// The time step that every time-based action scales by.
		/// </summary>
		internal static float timeStep = 1f;

		/// <summary>
		/// The number of the group that pCallActionList acts on.
		/// </summary>
		internal static int currentGroup;

		/// <summary>
		/// Runs action list action_list_num on the current group. A list is a 396-byte header
		/// record (tag 0 at offset 0, the action count at offset 4) followed by its actions. An
		/// empty slot for either the list or the group does nothing.
		/// </summary>
		internal static unsafe void pCallActionList(int action_list_num)
		{
			PAHeader* list = GetListPtr(null, action_list_num);
			ParticleGroup* group = GetGroupPtr(null, currentGroup);
			if (list != null && group != null)
			{
				_pCallActionList((ParticleAction*)((byte*)list + 396), *(int*)((byte*)list + 4), group);
			}
		}
	}
}
