/*
 * Checks the actions that change velocity or position. Each test fills group 0, writes one or two
 * action records into list slot 0 by byte offset, and runs the list once. It then reads each
 * particle's velocity at float 9, position at 0 and age at 19. Several tests place one particle
 * within an action's radius and one beyond it, and the one beyond must stay unchanged.
 */
using ns;
using Xunit;

namespace Module1.Tests
{
	public unsafe class ForceTests : ModuleTest
	{
		/// <summary>
		/// Particle i's velocity as an array.
		/// </summary>
		private static float[] V(ParticleGroup* group, int i)
		{
			float* p = P(group, i);
			return new[] { p[9], p[10], p[11] };
		}

		[Fact]
		public void GravityAndMoveScaleByTheTimeStep()
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, 0, 0, 0, 1, 0, 0);
			// The list holds two records: gravity first, and the move in the next record 396 bytes
			// on, so the move sees the updated velocity.
			byte* gravity = MakeList(0, 2);
			*(int*)gravity = 9;
			Set(gravity + 4, 0, -2, 0);
			*(int*)(gravity + 396) = 13;
			ns.Module1.timeStep = 0.5f;
			RunList();
			// With time step 0.5, gravity (0,−2,0) turns velocity (1,0,0) into (1,−1,0). The move
			// then adds half of that to the position and 0.5 to the age.
			Assert.Equal(new[] { 1f, -1f, 0f }, V(group, 0));
			float* p = P(group, 0);
			Assert.Equal(new[] { 0.5f, -0.5f, 0f, 0.5f }, new[] { p[0], p[1], p[2], p[19] });
		}

		[Fact]
		public void DampingSlowsOnlyVelocitiesInItsBand()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 0, 0, 0, 2, 0, 0);
			Add(group, 0, 0, 0, 4, 0, 0);
			Add(group, 0, 0, 0, 0.5f, 0, 0);
			byte* damping = OneAction(5);
			// The factor 0.5 applies only to speeds between 1 (byte 16) and 3 (byte 20). So 2
			// halves to 1, while 4 and 0.5 keep their values.
			Set(damping + 4, 0.5f, 0.5f, 0.5f);
			*(float*)(damping + 16) = 1;
			*(float*)(damping + 20) = 3;
			RunList();
			Assert.Equal(new[] { 1f, 4f, 0.5f }, new[] { P(group, 0)[9], P(group, 1)[9], P(group, 2)[9] });
		}

		[Fact]
		public void ExplosionPushesOutwardMostAtItsFrontAndAges()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 1, 0, 0);
			Add(group, -1, 0, 0);
			Add(group, 4, 0, 0);
			byte* explosion = OneAction(6);
			*(float*)(explosion + 16) = 1;
			*(float*)(explosion + 20) = 1;
			*(float*)(explosion + 24) = 1;
			*(float*)(explosion + 28) = 0.01f;
			*(float*)(explosion + 32) = 1;
			// The particles at x = ±1 are pushed apart. The one at 4 gets a positive push less
			// than a tenth as large, and the value at byte 32 grows from 1 to 2 in a run at time
			// step 1.
			RunList();
			Assert.True(P(group, 0)[9] > 0 && P(group, 1)[9] < 0);
			Assert.True(P(group, 0)[9] > 10 * P(group, 2)[9] && P(group, 2)[9] > 0);
			Assert.Equal(2f, *(float*)(explosion + 32));
		}

		[Fact]
		public void FollowAndGravitatePullOnlyWithinTheirRadius()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 0, 0, 0);
			Add(group, 1, 0, 0);
			Add(group, 10, 0, 0);
			byte* follow = OneAction(7);
			*(float*)(follow + 4) = 1;
			*(float*)(follow + 8) = 0.01f;
			*(float*)(follow + 12) = 5;
			// Particle 0 speeds toward particle 1. Particle 1 stays, since the one at 10 lies
			// beyond radius 5 (byte 12), and particle 2 stays as well.
			RunList();
			Assert.True(P(group, 0)[9] > 0);
			Assert.Equal(new[] { 0f, 0f }, new[] { P(group, 1)[9], P(group, 2)[9] });
			P(group, 0)[9] = 0;
			*(int*)follow = 8;
			RunList();
			Assert.True(P(group, 0)[9] > 0);
			Assert.Equal(-P(group, 0)[9], P(group, 1)[9]);
			Assert.Equal(0f, P(group, 2)[9]);
		}

		[Fact]
		public void OrbitsAndJetActOnlyWithinTheirRadius()
		{
			ParticleGroup* group = MakeGroup(0, 2);
			Add(group, 1, 0, 5);
			Add(group, 10, 0, 0);
			byte* orbit = OneAction(15);
			*(float*)(orbit + 16) = 1;
			*(float*)(orbit + 20) = 0.01f;
			*(float*)(orbit + 24) = 20;
			// The point at the origin with reach 20 (byte 24) draws the particle at (1,0,5) back
			// in both x and z.
			RunList();
			Assert.True(P(group, 0)[9] < 0 && P(group, 0)[11] < 0);
			*(float*)(orbit + 24) = 8;
			P(group, 0)[9] = P(group, 0)[11] = P(group, 1)[9] = 0;
			// The line along z through the origin pulls in x alone.
			*(int*)orbit = 14;
			// The axis at byte 16 and the magnitude, epsilon and radius at 28, 32 and 36 sit
			// twelve bytes past the point orbit's fields.
			Set(orbit + 16, 0, 0, 1);
			*(float*)(orbit + 28) = 1;
			*(float*)(orbit + 32) = 0.01f;
			*(float*)(orbit + 36) = 5;
			RunList();
			Assert.True(P(group, 0)[9] < 0 && P(group, 0)[11] == 0);
			// Particle 1 lies 10 from the axis, beyond radius 5, so it keeps zero velocity.
			Assert.Equal(0f, P(group, 1)[9]);
			P(group, 0)[9] = 0;
			byte* jet = OneAction(10);
			Set(jet + 4, 1, 0, 4);
			// The jet centre (1,0,4) is one unit from particle 0, inside radius 2 (byte 92), and
			// its kind-0 domain at byte 16 holds (0,2,0). The test expects (0,1,0) to be added,
			// while particle 1 at x = 10 stays still.
			Domain(jet + 16, 0, 0, 2, 0);
			*(float*)(jet + 84) = 1;
			*(float*)(jet + 88) = 1;
			*(float*)(jet + 92) = 2;
			RunList();
			Assert.Equal(new[] { 0f, 1f, 0f }, V(group, 0));
			Assert.Equal(new[] { 0f, 0f, 0f }, V(group, 1));
		}

		[Fact]
		public void MatchVelocityAndTargetVelocityBringVelocitiesCloser()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 0, 0, 0, 0, 0, 0);
			Add(group, 1, 0, 0, 2, 0, 0);
			Add(group, 20, 0, 0, 5, 0, 0);
			byte* match = OneAction(12);
			*(float*)(match + 4) = 0.1f;
			*(float*)(match + 8) = 1;
			*(float*)(match + 12) = 5;
			// Particles 0 and 1 lie one unit apart, within radius 5, and their velocities of 0 and
			// 2 move toward each other. Particle 2 at x = 20 keeps 5.
			RunList();
			float gap = P(group, 1)[9] - P(group, 0)[9];
			Assert.True(gap > 0 && gap < 2 && P(group, 0)[9] > 0);
			Assert.Equal(5f, P(group, 2)[9]);
			byte* target = OneAction(26);
			Set(target + 4, 9, 0, 0);
			*(float*)(target + 16) = 0.5f;
			// At time step 1, target (9,0,0) with scale 0.5 moves velocity 5 halfway to 9, giving
			// 7.
			RunList();
			Assert.Equal(7f, P(group, 2)[9]);
		}

		[Fact]
		public void RandomActionsTakeTheirPointsFromTheirDomain()
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, 0, 0, 0);
			byte* random = OneAction(18);
			Domain(random + 4, 2, 1, 1, 1, 2, 2, 2);
			// Tag 18 sets the velocity to a point drawn from the box between (1,1,1) and (2,2,2).
			RunList();
			Assert.True(ns.Module1.DomainWithin((pDomain*)(random + 4), (pVector*)(P(group, 0) + 9)));
			ns.Module1.timeStep = 0.5f;
			Domain(random + 4, 0, 0, 4, 0);
			*(int*)random = 16;
			Set((byte*)(P(group, 0) + 9), 0, 0, 0);
			// Tag 16 adds the domain point (0,4,0) times time step 0.5 to the zeroed velocity,
			// giving (0,2,0).
			RunList();
			Assert.Equal(new[] { 0f, 2f, 0f }, V(group, 0));
			*(int*)random = 17;
			// Tag 17 adds the same scaled point to the position, which moves from the origin to
			// (0,2,0).
			RunList();
			Assert.Equal(new[] { 0f, 2f, 0f }, new[] { P(group, 0)[0], P(group, 0)[1], P(group, 0)[2] });
		}

		[Fact]
		public void VortexTurnsAboutItsAxisLessFartherOut()
		{
			ParticleGroup* group = MakeGroup(0, 3);
			Add(group, 1, 0, 3);
			Add(group, 2, 0, 0);
			Add(group, 6, 0, 0);
			byte* vortex = OneAction(27);
			Set(vortex + 16, 0, 0, 2);
			*(float*)(vortex + 28) = 1;
			*(float*)(vortex + 32) = 0.01f;
			*(float*)(vortex + 36) = 5;
			// The axis (0,0,2) through the origin with radius 5 (byte 36) turns particles in y,
			// faster at distance 1 than at 2. It adds no x to the particle at (1,0,3) and leaves
			// the one at 6 still.
			RunList();
			Assert.True(P(group, 0)[10] > P(group, 1)[10] && P(group, 1)[10] > 0);
			Assert.Equal(0f, P(group, 0)[9]);
			Assert.Equal(new[] { 0f, 0f, 0f }, V(group, 2));
		}
	}
}
