/*
 * Checks the group and list tables and the actions that keep, copy or kill particles. A group
 * holds its count at byte 0, its capacity at 4 and 80-byte particles from byte 12. A list's first
 * action sits one 396-byte header past its start. Tests run list 0 on group 0 unless they pick
 * other slots.
 */
using ns;
using Xunit;

namespace Module1.Tests
{
	public unsafe class ParticleTests : ModuleTest
	{
		[Fact]
		public void LookupsGiveTheSlotOrNull()
		{
			ParticleGroup* group = MakeGroup(3, 1);
			byte* action = MakeList(5, 1);
			// Lookups return the table slot itself; for a list that is the header, one record
			// before the first action.
			Assert.True(ns.Module1.GetGroupPtr(null, 3) == group);
			Assert.True(ns.Module1.GetListPtr(null, 5) == action - 396);
			Assert.True(ns.Module1.GetGroupPtr(null, 4) == null);
			Assert.True(ns.Module1.GetListPtr(null, 4) == null);
			// Indices −1 and 16 fall outside the 16-slot tables and give null.
			Assert.True(ns.Module1.GetGroupPtr(null, -1) == null && ns.Module1.GetGroupPtr(null, 16) == null);
			Assert.True(ns.Module1.GetListPtr(null, -1) == null && ns.Module1.GetListPtr(null, 16) == null);
			// Dispose deletes groups from slot 0 and stops at the first empty slot, which here is
			// slot 0, so group 3 has to be deleted here.
			ns.Module1.pDeleteParticleGroups(3, 1);
		}

		[Fact]
		public void AddFillsTheNextSlotAndRemoveMovesTheLastIntoTheHole()
		{
			ParticleGroup* group = MakeGroup(0, 2);
			Assert.True(Add(group, 1, 2, 3, 4, 5, 6));
			Assert.True(Add(group, 7, 8, 9));
			// A third particle does not fit capacity 2, so Add returns false and the count stays
			// 2.
			Assert.False(Add(group, 0, 0, 0));
			Assert.Equal(2, *(int*)group);
			float* first = P(group, 0);
			// Add copies the position into the second position at float 3 and the velocity into
			// the second velocity at 12, with size 1,1,1 between them.
			Assert.Equal(new[] { 1f, 2f, 3f, 1f, 2f, 3f, 1f, 1f, 1f, 4f, 5f, 6f, 4f, 5f, 6f }, new[] { first[0], first[1], first[2], first[3], first[4], first[5], first[6], first[7], first[8], first[9], first[10], first[11], first[12], first[13], first[14] });
			ns.Module1.RemoveParticle(group, 0);
			Assert.Equal(1, *(int*)group);
			// Removing particle 0 moves the last particle, at x = 7, into the hole.
			Assert.Equal(7f, first[0]);
		}

		[Fact]
		public void DeleteGroupsStopsAtTheFirstEmptySlotAndRefusesARangePastTheTable()
		{
			MakeGroup(0, 1);
			MakeGroup(2, 1);
			// Slot 1 is empty, so deleting three groups from 0 frees only slot 0 and leaves slot
			// 2.
			ns.Module1.pDeleteParticleGroups(0, 3);
			Assert.True(ns.Module1.groupTable[0] == null);
			Assert.True(ns.Module1.groupTable[2] != null);
			MakeGroup(15, 1);
			// The range 15–16 runs past the 16-slot table, so nothing is deleted, not even slot
			// 15.
			ns.Module1.pDeleteParticleGroups(15, 2);
			Assert.True(ns.Module1.groupTable[15] != null);
			ns.Module1.pDeleteParticleGroups(15, 1);
			ns.Module1.pDeleteParticleGroups(2, 1);
			Assert.True(ns.Module1.groupTable[15] == null && ns.Module1.groupTable[2] == null);
		}

		[Fact]
		public void CallActionListRunsTheListOnTheCurrentGroupAndListsCallLists()
		{
			ParticleGroup* group = MakeGroup(0, 2);
			Add(group, 0, 0, 0, 1, 0, 0);
			// List 0 calls list 1, which raises the speed to at least 2.
			byte* call = OneAction(3);
			*(int*)(call + 4) = 1;
			byte* limit = MakeList(1, 1);
			*(int*)limit = 23;
			*(float*)(limit + 4) = 2;
			*(float*)(limit + 8) = 10;
			// Tag 3 with list number 1 at byte 4 runs list 1, whose speed limit raises speed 1 to
			// its minimum of 2.
			RunList(0);
			Assert.Equal(2f, P(group, 0)[9]);
			*(float*)(limit + 4) = 3;
			// With the minimum raised to 3, neither the empty slot 7 nor list 0 run on the empty
			// current group 9 changes anything, so the speed stays 2.
			RunList(7);
			ns.Module1.currentGroup = 9;
			ns.Module1.pCallActionList(0);
			Assert.Equal(2f, P(group, 0)[9]);
		}

		[Fact]
		public void KillOldRemovesByAgeInEitherSense()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 0, 0, 0);
			Add(group, 1, 0, 0);
			Add(group, 2, 0, 0);
			P(group, 0)[19] = 1;
			P(group, 1)[19] = 5;
			P(group, 2)[19] = 9;
			byte* action = OneAction(11);
			*(float*)(action + 4) = 5;
			action[8] = 0;
			// With the byte at 8 cleared, ages 5 and 9, at or above the limit 5, die and age 1
			// stays.
			RunList();
			Assert.Equal(1, *(int*)group);
			Assert.Equal(1f, P(group, 0)[19]);
			action[8] = 1;
			// Set to 1, the byte makes the action kill ages below the limit, which takes the
			// particle aged 1.
			RunList();
			Assert.Equal(0, *(int*)group);
		}

		[Fact]
		public void CopyVertexBCopiesPositionVelocityOrBoth()
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, 1, 2, 3, 4, 5, 6);
			float* p = P(group, 0);
			byte* action = OneAction(4);
			for (int copy = 1; copy <= 3; copy++)
			{
				Set((byte*)(p + 3), 0, 0, 0);
				Set((byte*)(p + 12), 0, 0, 0);
				// Bit 0 of copy sets the byte at 4, which copies position, and bit 1 sets the byte
				// at 5, which copies velocity. The second vectors are zeroed before each run.
				action[4] = (byte)(copy & 1);
				action[5] = (byte)(copy >> 1);
				RunList();
				Assert.Equal((copy & 1) != 0 ? new[] { 1f, 2f, 3f } : new[] { 0f, 0f, 0f }, new[] { p[3], p[4], p[5] });
				Assert.Equal((copy & 2) != 0 ? new[] { 4f, 5f, 6f } : new[] { 0f, 0f, 0f }, new[] { p[12], p[13], p[14] });
			}
		}

		[Fact]
		public void RestoreSteersTowardTheSecondPositionThenSnapsAtTimeZero()
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, 0, 0, 0);
			float* p = P(group, 0);
			Set((byte*)(p + 3), 4, 0, 0);
			byte* action = OneAction(19);
			*(float*)(action + 4) = 2;
			ns.Module1.timeStep = 0.5f;
			RunList();
			// scaleA = 2·0.5/4 = 0.25 with target 4 and start 0 gives a velocity of 3 toward it;
			// scaleB = 3·0.25/8 adds −8·0.09375.
			Assert.Equal(3f - 0.75f, p[9], 4);
			// The time at byte 4 drops by the time step, from 2 to 1.5.
			Assert.Equal(1.5f, *(float*)(action + 4));
			*(float*)(action + 4) = 0;
			RunList();
			// At time zero the position snaps to the second position (4,0,0) and the velocity to
			// zero, and the time goes on down to −0.5.
			Assert.Equal(new[] { 4f, 0f, 0f, 0f }, new[] { p[0], p[1], p[2], p[9] });
			Assert.Equal(-0.5f, *(float*)(action + 4));
		}

		[Fact]
		public void SpeedLimitRaisesToTheMinimumLowersToTheMaximumAndLeavesZero()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 0, 0, 0, 1, 0, 0);
			Add(group, 0, 0, 0, 6, 8, 0);
			Add(group, 0, 0, 0, 0, 0, 0);
			byte* action = OneAction(23);
			*(float*)(action + 4) = 2;
			*(float*)(action + 8) = 5;
			RunList();
			Assert.Equal(2f, P(group, 0)[9]);
			// The speed of 10 for (6,8,0) scales down to 5, giving (3,4).
			Assert.Equal(new[] { 3f, 4f }, new[] { P(group, 1)[9], P(group, 1)[10] });
			// A zero velocity has no direction to scale, so it stays zero even though it is below
			// the minimum.
			Assert.Equal(0f, P(group, 2)[9]);
		}

		[Fact]
		public void TheTimeStepIsOneUntilSet()
		{
			// Dispose resets the time step to 1, so this holds whichever test ran before.
			Assert.Equal(1f, ns.Module1.timeStep);
		}
	}
}
