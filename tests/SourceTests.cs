/*
 * Tests particle actions by laying out groups and action records at fixed byte offsets, running
 * the action list, and reading each particle back as a float array. The Bounce and Avoid helpers
 * each build a one-particle group and a one-action list, run it once, copy out the velocity and
 * then delete group 0, so every call starts from an empty group.
 */
using ns;
using Xunit;

namespace Module1.Tests
{
	public unsafe class SourceTests : ModuleTest
	{
		[Fact]
		public void SourceAddsRateTimesDtParticlesFromItsDomainsUntilTheGroupIsFull()
		{
			ParticleGroup* group = MakeGroup(0, 6);
			byte* source = OneAction(22);
			Domain(source + 4, 2, 0, 0, 0, 1, 1, 1);
			Domain(source + 72, 0, 5, 5, 5);
			Domain(source + 140, 0, 2, 2, 2);
			Domain(source + 208, 3, radius: 2, inner: 1);
			Domain(source + 276, 0, 0.25f, 0.5f, 0.75f);
			*(float*)(source + 344) = 10;
			*(float*)(source + 348) = 0.7f;
			*(float*)(source + 352) = 3;
			ns.Module1.timeStep = 0.5f;
			RunList();
			// The rate of 10 at offset 344 times the 0.5 time step gives the 5 particles expected
			// after one run.
			Assert.Equal(5, *(int*)group);
			for (int i = 0; i < 5; i++)
			{
				float* p = P(group, i);
				Assert.True(ns.Module1.DomainWithin((pDomain*)(source + 4), (pVector*)p));
				// Floats 3–8 must equal the two single-point domains at offsets 72 and 140, so
				// every particle gets them exactly.
				Assert.Equal(new[] { 5f, 5f, 5f, 2f, 2f, 2f }, new[] { p[3], p[4], p[5], p[6], p[7], p[8] });
				Assert.True(ns.Module1.DomainWithin((pDomain*)(source + 208), (pVector*)(p + 9)));
				// Floats 15–17 come from the domain at offset 276, and floats 18 and 19 come from
				// the values written at 348 and 352.
				Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 0.7f, 3f }, new[] { p[15], p[16], p[17], p[18], p[19] });
			}
			RunList();
			// A second run would add five more particles, but the count stops at 6, the size given
			// to MakeGroup.
			Assert.Equal(6, *(int*)group);
		}

		private static float[] Bounce(int kind, float px, float py, float vx, float vy, float friction)
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, px, py, 0, vx, vy, 0);
			byte* bounce = OneAction(2);
			Domain(bounce + 4, kind, 0, 0, 0, 0, 1, 0, radius: 1);
			*(float*)(bounce + 72) = friction;
			*(float*)(bounce + 76) = 0.5f;
			*(float*)(bounce + 80) = 0.1f;
			RunList();
			// Velocity components 9 and 10 are copied before the group is deleted.
			float[] velocity = { P(group, 0)[9], P(group, 0)[10] };
			ns.Module1.pDeleteParticleGroups(0, 1);
			return velocity;
		}

		[Fact]
		public void BounceReflectsOnlyParticlesThatCrossTheSurface()
		{
			// A particle moving at y -1 toward the plane comes back at 0.5, which is the reflected
			// normal part scaled by 0.5. With friction 0.5 the tangent part drops from 1 to 0.5,
			// and a particle at y 5 does not cross the plane, so it keeps its velocity.
			Assert.Equal(new[] { 1f, 0.5f }, Bounce(4, 0, 0.5f, 1, -1, 0));
			Assert.Equal(new[] { 0.5f, 0.5f }, Bounce(4, 0, 0.5f, 1, -1, 0.5f));
			Assert.Equal(new[] { 1f, -1f }, Bounce(4, 0, 5, 1, -1, 0.5f));
			// With the radius-1 sphere, a particle at 1.5 moving at -1 comes back at 0.5, while
			// one at 3 is left unchanged.
			Assert.Equal(new[] { 0.5f, 0f }, Bounce(3, 1.5f, 0, -1, 0, 0));
			Assert.Equal(new[] { -1f, 0f }, Bounce(3, 3, 0, -1, 0, 0));
		}

		private static float[] Avoid(int kind, float px, float py, float vx, float vy)
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, px, py, 0, vx, vy, 0);
			byte* avoid = OneAction(1);
			Domain(avoid + 4, kind, 0, 0, 0, 0, 1, 0, radius: 1);
			*(float*)(avoid + 72) = 1;
			*(float*)(avoid + 76) = 0.1f;
			*(float*)(avoid + 80) = 3;
			RunList();
			float* p = P(group, 0);
			float[] velocity = { p[9], p[10], (float)System.Math.Sqrt(p[9] * p[9] + p[10] * p[10] + p[11] * p[11]) };
			ns.Module1.pDeleteParticleGroups(0, 1);
			return velocity;
		}

		[Fact]
		public void AvoidTurnsAParticleHeadingInAwayAndKeepsItsSpeed()
		{
			float[] plane = Avoid(4, 0, 1, 1, -1);
			Assert.True(plane[1] / plane[0] > -1);
			// Turning keeps the speed of a (1, -1) velocity at its starting value of √2 ≈ 1.41421.
			Assert.Equal(1.41421f, plane[2], 4);
			Assert.Equal(new[] { 1f, 1f }, new[] { Avoid(4, 0, 1, 1, 1)[0], Avoid(4, 0, 1, 1, 1)[1] });
			float[] sphere = Avoid(3, 3, 0.2f, -1, 0);
			Assert.True(sphere[0] > -1 && sphere[1] > 0);
			Assert.Equal(1f, sphere[2], 4);
			Assert.Equal(new[] { 0f, 1f }, new[] { Avoid(3, 3, 0, 0, 1)[0], Avoid(3, 3, 0, 0, 1)[1] });
		}

		[Fact]
		public void TargetColorAndSizeMoveTowardTheirTargetsAtTheirRates()
		{
			ParticleGroup* group = MakeGroup(0, 1);
			Add(group, 0, 0, 0);
			byte* looks = MakeList(0, 2);
			*(int*)looks = 24;
			*(float*)(looks + 20) = 0.5f;
			*(int*)(looks + 396) = 25;
			Set(looks + 400, 3, 3, 3);
			Set(looks + 412, 0.5f, 0, 1);
			RunList();
			float* p = P(group, 0);
			Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 0.5f }, new[] { p[15], p[16], p[17], p[18] });
			// Floats 6–8 are the size the test expects after the step.
			Assert.Equal(new[] { 2f, 1f, 3f }, new[] { p[6], p[7], p[8] });
		}
	}
}
