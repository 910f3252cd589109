/*
 * Checks the shared domain routines three ways. DomainWithin is tried on points inside, on the
 * edge and outside each kind. DomainGenerate is tried by drawing points and testing them with
 * DomainWithin. The sink actions are tried by removing particles according to whether their
 * position or velocity lies in a box. The Domain helper writes each 68-byte domain on the stack in
 * the layout these routines read.
 */
using ns;
using Xunit;

namespace Module1.Tests
{
	public unsafe class DomainTests : ModuleTest
	{
		/// <summary>
		/// The three stacked floats are the 12-byte vector that DomainWithin reads.
		/// </summary>
		private static bool Within(pDomain* domain, float x, float y, float z)
		{
			float* point = stackalloc float[] { x, y, z };
			return ns.Module1.DomainWithin(domain, (pVector*)point);
		}

		[Fact]
		public void WithinAnswersForEachKind()
		{
			byte* d = stackalloc byte[68];
			// Kind 0 holds only the exact point (1,2,3), so moving z by 0.1 leaves it.
			Domain(d, 0, 1, 2, 3);
			Assert.True(Within((pDomain*)d, 1, 2, 3));
			Assert.False(Within((pDomain*)d, 1, 2, 3.1f));
			// Kind 1 from (0,0,0) to (2,0,0) takes a point on the segment, but not one 0.1 off it
			// or one past its end at x = 3.
			Domain(d, 1, 0, 0, 0, 2, 0, 0);
			Assert.True(Within((pDomain*)d, 1, 0, 0));
			Assert.False(Within((pDomain*)d, 1, 0.1f, 0));
			Assert.False(Within((pDomain*)d, 3, 0, 0));
			// Kind 2 with corners (0,0,0) and (1,1,1) counts x = 1, on its face, as inside.
			Domain(d, 2, 0, 0, 0, 1, 1, 1);
			Assert.True(Within((pDomain*)d, 1, 0.5f, 0));
			Assert.False(Within((pDomain*)d, 1.1f, 0.5f, 0.5f));
			// Kind 3 about the origin keeps 1.5, between inner 1 and radius 2, and rejects 0.5 and
			// 2.5.
			Domain(d, 3, radius: 2, inner: 1);
			Assert.True(Within((pDomain*)d, 0, 1.5f, 0));
			Assert.False(Within((pDomain*)d, 0.5f, 0, 0));
			Assert.False(Within((pDomain*)d, 2.5f, 0, 0));
			// Kind 4 through the origin with (0,1,0) as its second vector accepts y = −1 and y = 0
			// and rejects y = 1.
			Domain(d, 4, 0, 0, 0, 0, 1, 0);
			Assert.True(Within((pDomain*)d, 5, -1, 0));
			Assert.True(Within((pDomain*)d, 5, 0, 0));
			Assert.False(Within((pDomain*)d, 0, 1, 0));
			// Kind 5 about (1,1,1) with radius 1 accepts a point half a unit away and rejects one
			// two units away.
			Domain(d, 5, 1, 1, 1, radius: 1);
			Assert.True(Within((pDomain*)d, 1.5f, 1, 1));
			Assert.False(Within((pDomain*)d, 3, 1, 1));
		}

		[Fact]
		public void GeneratedPointsLieInTheirDomain()
		{
			byte* d = stackalloc byte[68];
			float* point = stackalloc float[3];
			int[] kinds = { 0, 1, 2, 3 };
			foreach (int kind in kinds)
			{
				// The same arguments serve all four kinds. Each kind gets 200 draws that must pass
				// DomainWithin, and the message names the kind and the failing point.
				Domain(d, kind, 1, 2, 3, 4, 6, 8, radius: 3, inner: 2);
				for (int i = 0; i < 200; i++)
				{
					ns.Module1.DomainGenerate((pDomain*)d, (pVector*)point);
					Assert.True(ns.Module1.DomainWithin((pDomain*)d, (pVector*)point), kind + ": " + point[0] + " " + point[1] + " " + point[2]);
				}
			}
			// A blob's points gather around its centre, about its spread away.
			Domain(d, 5, 10, 10, 10, radius: 1);
			float sum = 0, spread = 0;
			for (int i = 0; i < 2000; i++)
			{
				ns.Module1.DomainGenerate((pDomain*)d, (pVector*)point);
				sum += point[0] - 10;
				spread += System.Math.Abs(point[1] - 10);
			}
			// Over 2000 draws the mean x offset must stay within 0.15 of the centre, and the mean
			// distance along y must lie between 0.3 and 2.
			Assert.InRange(sum / 2000, -0.15f, 0.15f);
			Assert.InRange(spread / 2000, 0.3f, 2f);
		}

		[Fact]
		public void SinksKillByPositionOrVelocityInsideOrOutside()
		{
			ParticleGroup* group = MakeGroup(0, 4);
			Add(group, 0.5f, 0.5f, 0.5f, 5, 5, 5);
			Add(group, 3, 3, 3, 0.5f, 0.5f, 0.5f);
			Add(group, 4, 4, 4, 4, 4, 4);
			// The box from (0,0,0) to (1,1,1) goes at byte 8, and the byte at 4 set to 1 kills
			// particles inside it. Tag 20 tests positions, so only the particle at 0.5 dies, and
			// the last one, at 4, moves into slot 0.
			byte* sink = OneAction(20);
			Domain(sink + 8, 2, 0, 0, 0, 1, 1, 1);
			sink[4] = 1;
			RunList();
			Assert.Equal(2, *(int*)group);
			Assert.Equal(4f, P(group, 0)[0]);
			*(int*)sink = 21;
			// With tag 21 the same box is tested against velocities, so the particle moving at 0.5
			// goes.
			RunList();
			Assert.Equal(1, *(int*)group);
			Assert.Equal(4f, P(group, 0)[0]);
			// With the byte at 4 cleared the sink kills outside the box, which takes the remaining
			// particle with velocity 4.
			sink[4] = 0;
			RunList();
			Assert.Equal(0, *(int*)group);
		}
	}
}
