using System;

namespace ns
{
	internal partial class Module1
	{
		/// <summary>
		/// Whether the point lies in the domain, its edge included. The kind is the int at 0:
		/// 0 point (at 4); 1 line segment (ends at 4 and 16, within a thousandth of its length);
		/// 2 box (corners at 4 and 16, the smaller first); 3 sphere (centre at 4, outer radius
		/// at 52, inner radius at 56, so a shell); 4 plane (a point at 4, the unit normal at 16,
		/// within = the side away from the normal); 5 blob (Gaussian: centre at 4, spread at 52,
		/// within = no farther than the spread).
		/// </summary>
		internal static unsafe bool DomainWithin(pDomain* domain, pVector* point)
		{
			byte* dom = (byte*)domain;
			pVector offset;
			Subtract(point, &offset, (pVector*)(dom + 4));
			switch (*(int*)dom)
			{
			case 0:
				return Length2(&offset) == 0f;
			case 1:
			{
				pVector along;
				Subtract((pVector*)(dom + 16), &along, (pVector*)(dom + 4));
				float length2 = Length2(&along);
				float t = Math.Min(Math.Max(Dot(&offset, &along) / length2, 0f), 1f);
				SubtractAssign(&offset, Scale(&along, &along, t));
				return Length2(&offset) <= length2 * 1E-06f;
			}
			case 2:
				for (int axis = 0; axis < 3; axis++)
				{
					float value = ((float*)point)[axis];
					if (value < ((float*)(dom + 4))[axis] || value > ((float*)(dom + 16))[axis])
					{
						return false;
					}
				}
				return true;
			case 3:
			{
				float distance2 = Length2(&offset);
				return distance2 <= Square(*(float*)(dom + 52)) && distance2 >= Square(*(float*)(dom + 56));
			}
			case 4:
				return Dot(&offset, (pVector*)(dom + 16)) <= 0f;
			case 5:
				return Length2(&offset) <= Square(*(float*)(dom + 52));
			}
			return false;
		}

		/// <summary>
		/// A random point of the domain: anywhere on a segment or in a box, in a sphere's shell
		/// (a random direction, the radius uniform between inner and outer), normally spread
		/// around a blob's centre; a point, and a plane, give their point.
		/// </summary>
		internal static unsafe pVector* DomainGenerate(pDomain* domain, pVector* result)
		{
			byte* dom = (byte*)domain;
			pVector* first = (pVector*)(dom + 4);
			switch (*(int*)dom)
			{
			case 1:
			case 2:
			{
				// A segment moves the same fraction along every axis; a box, its own on each.
				float* fraction = (float*)RandomVector(result);
				float along = fraction[0];
				for (int axis = 0; axis < 3; axis++)
				{
					float low = ((float*)first)[axis];
					fraction[axis] = low + (((float*)(dom + 16))[axis] - low) * ((*(int*)dom == 1) ? along : fraction[axis]);
				}
				return result;
			}
			case 3:
			{
				// A direction from a point of the ball inside the cube -1..1, then a radius.
				pVector corner;
				VectorInit(&corner, 1f, 1f, 1f);
				float length2;
				do
				{
					Subtract(Scale(RandomVector(result), result, 2f), result, &corner);
					length2 = Length2(result);
				}
				while (length2 > 1f || length2 == 0f);
				Normalize(result);
				float inner = *(float*)(dom + 56);
				MultiplyAssign(result, inner + (*(float*)(dom + 52) - inner) * (float)(rand() / 32767.0));
				return AddAssign(result, first);
			}
			case 5:
			{
				float spread = *(float*)(dom + 52);
				VectorInit(result, NormalRandom(spread), NormalRandom(spread), NormalRandom(spread));
				return AddAssign(result, first);
			}
			}
			return VectorCopy(result, first);
		}

		/// <summary>
		/// Gravity: the direction at 4. Velocity += direction · dt.
		/// </summary>
		internal static unsafe void ExecuteGravity(PAGravity* action, ParticleGroup* pg)
		{
			pVector step;
			Scale((pVector*)((byte*)action + 4), &step, timeStep);
			for (int index = 0; index < *(int*)pg; index++)
			{
				AddAssign((pVector*)((byte*)pg + 12 + index * 80 + 36), &step);
			}
		}

		/// <summary>
		/// Damping: the damping vector at 4, the low speed at 16 and the high speed at 20. A
		/// velocity whose speed lies in that band keeps, per unit time, the damping vector's share
		/// of each component.
		/// </summary>
		internal static unsafe void ExecuteDamping(PADamping* action, ParticleGroup* pg)
		{
			float* damping = (float*)((byte*)action + 4);
			float low2 = Square(*(float*)((byte*)action + 16));
			float high2 = Square(*(float*)((byte*)action + 20));
			for (int index = 0; index < *(int*)pg; index++)
			{
				float* velocity = (float*)((byte*)pg + 12 + index * 80 + 36);
				float speed2 = Length2((pVector*)velocity);
				if (speed2 >= low2 && speed2 <= high2)
				{
					for (int axis = 0; axis < 3; axis++)
					{
						velocity[axis] *= 1f - (1f - damping[axis]) * timeStep;
					}
				}
			}
		}

		/// <summary>
		/// Explosion: the centre at 4, the blast front's speed at 16, the magnitude at 20, the
		/// spread at 24, epsilon at 28 and the age at 32. The front's radius is speed · age; each
		/// particle is pushed outward, most at the front, less as a Gaussian of its distance from
		/// it. The age grows by dt each call.
		/// </summary>
		internal static unsafe void ExecuteExplosion(PAExplosion* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			float radius = *(float*)(record + 16) * *(float*)(record + 32);
			float spread2 = Square(*(float*)(record + 24));
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector offset;
				Subtract((pVector*)particle, &offset, (pVector*)(record + 4));
				float distance = Length(&offset);
				float gauss = expf(-Square(distance - radius) / (2f * spread2));
				AddAssign((pVector*)(particle + 36), MultiplyAssign(&offset, *(float*)(record + 20) * gauss * timeStep / (distance + *(float*)(record + 28))));
			}
			*(float*)(record + 32) += timeStep;
		}

		/// <summary>
		/// Follow: the magnitude at 4, epsilon at 8 and the maximum radius at 12. Each particle
		/// accelerates toward the next one in the group by magnitude · dt / (distance² + epsilon).
		/// </summary>
		internal static unsafe void ExecuteFollow(PAFollow* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg - 1; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				Pull((byte*)action + 4, (pVector*)(particle + 36), (pVector*)(particle + 80), (pVector*)particle, null);
			}
		}

		/// <summary>
		/// Adds offset = to − from, scaled by magnitude · dt / (|offset|² + epsilon), to velocity,
		/// and takes it from other when there is one, unless |offset| reaches the maximum radius.
		/// The record holds the magnitude, epsilon and maximum radius one after another at
		/// parameters.
		/// </summary>
		internal static unsafe void Pull(byte* parameters, pVector* velocity, pVector* to, pVector* from, pVector* other)
		{
			pVector offset;
			Subtract(to, &offset, from);
			float distance2 = Length2(&offset);
			if (distance2 < Square(*(float*)(parameters + 8)))
			{
				MultiplyAssign(&offset, *(float*)parameters * timeStep / (distance2 + *(float*)(parameters + 4)));
				AddAssign(velocity, &offset);
				if (other != null)
				{
					SubtractAssign(other, &offset);
				}
			}
		}

		/// <summary>
		/// Gravitate: the magnitude at 4, epsilon at 8 and the maximum radius at 12. Every pair of
		/// particles pulls together, equal and opposite.
		/// </summary>
		internal static unsafe void ExecuteGravitate(PAGravitate* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				for (int other = index + 1; other < *(int*)pg; other++)
				{
					byte* partner = (byte*)pg + 12 + other * 80;
					Pull((byte*)action + 4, (pVector*)(particle + 36), (pVector*)partner, (pVector*)particle, (pVector*)(partner + 36));
				}
			}
		}

		/// <summary>
		/// Jet: the centre at 4, the acceleration domain at 16, the magnitude at 84, epsilon at 88
		/// and the maximum radius at 92. A particle within the radius gains an acceleration drawn
		/// from the domain, scaled by magnitude · dt / (distance² + epsilon).
		/// </summary>
		internal static unsafe void ExecuteJet(PAJet* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector offset;
				float distance2 = Length2(Subtract((pVector*)particle, &offset, (pVector*)(record + 4)));
				if (distance2 < Square(*(float*)(record + 92)))
				{
					DomainGenerate((pDomain*)(record + 16), &offset);
					AddAssign((pVector*)(particle + 36), MultiplyAssign(&offset, *(float*)(record + 84) * timeStep / (distance2 + *(float*)(record + 88))));
				}
			}
		}

		/// <summary>
		/// MatchVelocity: the magnitude at 4, epsilon at 8 and the maximum radius at 12. Each
		/// particle's velocity moves toward each neighbour's within the radius, by magnitude · dt /
		/// (distance² + epsilon) of the difference.
		/// </summary>
		internal static unsafe void ExecuteMatchVelocity(PAMatchVelocity* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				for (int other = 0; other < *(int*)pg; other++)
				{
					byte* neighbour = (byte*)pg + 12 + other * 80;
					pVector offset;
					float distance2 = Length2(Subtract((pVector*)neighbour, &offset, (pVector*)particle));
					if (other != index && distance2 < Square(*(float*)(record + 12)))
					{
						Subtract((pVector*)(neighbour + 36), &offset, (pVector*)(particle + 36));
						AddAssign((pVector*)(particle + 36), MultiplyAssign(&offset, *(float*)(record + 4) * timeStep / (distance2 + *(float*)(record + 8))));
					}
				}
			}
		}

		/// <summary>
		/// Move: no parameters. Position += velocity · dt and age += dt.
		/// </summary>
		internal static unsafe void ExecuteMove(PAMove* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector step;
				AddAssign((pVector*)particle, Scale((pVector*)(particle + 36), &step, timeStep));
				*(float*)(particle + 76) += timeStep;
			}
		}

		/// <summary>
		/// OrbitLine: a point of the line at 4, its direction at 16, then the magnitude at 28,
		/// epsilon at 32 and the maximum radius at 36. A particle accelerates toward the nearest
		/// point of the line.
		/// </summary>
		internal static unsafe void ExecuteOrbitLine(PAOrbitLine* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			pVector* axis = (pVector*)(record + 16);
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector nearest;
				Subtract((pVector*)particle, &nearest, (pVector*)(record + 4));
				Scale(axis, &nearest, Dot(&nearest, axis) / Length2(axis));
				AddAssign(&nearest, (pVector*)(record + 4));
				Pull(record + 28, (pVector*)(particle + 36), &nearest, (pVector*)particle, null);
			}
		}

		/// <summary>
		/// OrbitPoint: the centre at 4, the magnitude at 16, epsilon at 20 and the maximum radius
		/// at 24. A particle accelerates toward the centre.
		/// </summary>
		internal static unsafe void ExecuteOrbitPoint(PAOrbitPoint* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				Pull((byte*)action + 16, (pVector*)(particle + 36), (pVector*)((byte*)action + 4), (pVector*)particle, null);
			}
		}

		/// <summary>
		/// RandomAccel: the domain at 4. Velocity += a point generated in it · dt.
		/// </summary>
		internal static unsafe void ExecuteRandomAccel(PARandomAccel* action, ParticleGroup* pg)
		{
			AddGenerated((pDomain*)((byte*)action + 4), pg, 36);
		}

		/// <summary>
		/// Adds a point generated in the domain, times dt, to the vector at offset of each particle.
		/// </summary>
		internal static unsafe void AddGenerated(pDomain* domain, ParticleGroup* pg, int offset)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				pVector step;
				AddAssign((pVector*)((byte*)pg + 12 + index * 80 + offset), MultiplyAssign(DomainGenerate(domain, &step), timeStep));
			}
		}

		/// <summary>
		/// RandomDisplace: the domain at 4. Position += a point generated in it · dt.
		/// </summary>
		internal static unsafe void ExecuteRandomDisplace(PARandomDisplace* action, ParticleGroup* pg)
		{
			AddGenerated((pDomain*)((byte*)action + 4), pg, 0);
		}

		/// <summary>
		/// RandomVelocity: the domain at 4. Velocity = a point generated in it.
		/// </summary>
		internal static unsafe void ExecuteRandomVelocity(PARandomVelocity* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				DomainGenerate((pDomain*)((byte*)action + 4), (pVector*)((byte*)pg + 12 + index * 80 + 36));
			}
		}

		/// <summary>
		/// TargetVelocity: the target at 4, the rate at 16. Velocity moves toward the target by
		/// rate · dt of the difference.
		/// </summary>
		internal static unsafe void ExecuteTargetVelocity(PATargetVelocity* action, ParticleGroup* pg)
		{
			for (int index = 0; index < *(int*)pg; index++)
			{
				MoveToward((pVector*)((byte*)pg + 12 + index * 80 + 36), (pVector*)((byte*)action + 4), *(float*)((byte*)action + 16) * timeStep);
			}
		}

		internal static unsafe void MoveToward(pVector* value, pVector* target, float share)
		{
			pVector difference;
			AddAssign(value, MultiplyAssign(Subtract(target, &difference, value), share));
		}

		/// <summary>
		/// Vortex: the centre at 4, the axis at 16, the magnitude at 28, epsilon at 32 and the
		/// maximum radius at 36. A particle within the radius of the axis is pushed around it,
		/// by magnitude · dt / (distance² + epsilon) times its distance.
		/// </summary>
		internal static unsafe void ExecuteVortex(PAVortex* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			pVector axis;
			VectorCopy(&axis, (pVector*)(record + 16));
			Normalize(&axis);
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector radial;
				pVector along;
				Subtract((pVector*)particle, &radial, (pVector*)(record + 4));
				SubtractAssign(&radial, Scale(&axis, &along, Dot(&radial, &axis)));
				float distance2 = Length2(&radial);
				if (distance2 < Square(*(float*)(record + 36)))
				{
					Cross(&axis, &along, &radial);
					AddAssign((pVector*)(particle + 36), MultiplyAssign(&along, *(float*)(record + 28) * timeStep / (distance2 + *(float*)(record + 32))));
				}
			}
		}

		/// <summary>
		/// Source: the domains of position at 4, second position at 72, size at 140, velocity at
		/// 208 and colour at 276, then the rate at 344, alpha at 348 and age at 352. Adds rate · dt
		/// particles, the fraction being the chance of one more, until the group is full.
		/// </summary>
		internal static unsafe void ExecuteSource(PASource* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			float amount = *(float*)(record + 344) * timeStep;
			int count = (int)amount;
			if (rand() / 32767f < amount - count)
			{
				count++;
			}
			float* drawn = stackalloc float[15];
			for (; count > 0; count--)
			{
				for (int domain = 0; domain < 5; domain++)
				{
					DomainGenerate((pDomain*)(record + 4 + domain * 68), (pVector*)(drawn + domain * 3));
				}
				if (!AddParticle(pg, (pVector*)drawn, (pVector*)(drawn + 3), (pVector*)(drawn + 6), (pVector*)(drawn + 9), (pVector*)(drawn + 12), *(float*)(record + 348), *(float*)(record + 352)))
				{
					break;
				}
			}
		}

		/// <summary>
		/// The unit normal of a plane or sphere domain's surface at the particle, pointing out of
		/// the domain, into normal; gives the particle's signed distance from the surface, positive
		/// outside. A sphere uses its outer radius.
		/// </summary>
		internal static unsafe float SurfaceNormal(pDomain* domain, pVector* position, pVector* normal)
		{
			byte* dom = (byte*)domain;
			if (*(int*)dom == 4)
			{
				VectorCopy(normal, (pVector*)(dom + 16));
				pVector offset;
				return Dot(Subtract(position, &offset, (pVector*)(dom + 4)), normal);
			}
			Subtract(position, normal, (pVector*)(dom + 4));
			float distance = Length(normal);
			Normalize(normal);
			return distance - *(float*)(dom + 52);
		}

		/// <summary>
		/// Bounce: the plane or sphere domain at 4, friction at 72, resilience at 76 and the cutoff
		/// speed at 80. A particle whose step of velocity · dt crosses the surface leaves with the
		/// normal part of its velocity reversed and scaled by resilience, and the tangential part
		/// slowed by friction when faster than the cutoff.
		/// </summary>
		internal static unsafe void ExecuteBounce(PABounce* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector* velocity = (pVector*)(particle + 36);
				pVector next;
				pVector normal;
				pVector nextNormal;
				AddAssign(Scale(velocity, &next, timeStep), (pVector*)particle);
				float before = SurfaceNormal((pDomain*)(record + 4), (pVector*)particle, &normal);
				float after = SurfaceNormal((pDomain*)(record + 4), &next, &nextNormal);
				if ((before > 0f) != (after > 0f))
				{
					pVector normalPart;
					Scale(&normal, &normalPart, Dot(velocity, &normal));
					SubtractAssign(velocity, &normalPart);
					if (Length2(velocity) > Square(*(float*)(record + 80)))
					{
						MultiplyAssign(velocity, 1f - *(float*)(record + 72));
					}
					SubtractAssign(velocity, MultiplyAssign(&normalPart, *(float*)(record + 76)));
				}
			}
		}

		/// <summary>
		/// Avoid: the plane or sphere domain at 4, the magnitude at 72, epsilon at 76 and the
		/// look-ahead time at 80. A particle outside that would reach the surface within the
		/// look-ahead time is pushed away from it by magnitude · dt / (distance² + epsilon), then
		/// given back its speed.
		/// </summary>
		internal static unsafe void ExecuteAvoid(PAAvoid* action, ParticleGroup* pg)
		{
			byte* record = (byte*)action;
			pDomain* domain = (pDomain*)(record + 4);
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				pVector* velocity = (pVector*)(particle + 36);
				pVector away;
				float distance = SurfaceNormal(domain, (pVector*)particle, &away);
				float speed = Length(velocity);
				float closing = -Dot(velocity, &away);
				bool hits;
				if (*(int*)domain == 4)
				{
					hits = closing > 0f && distance < closing * *(float*)(record + 80);
				}
				else
				{
					// The ray from the particle meets the sphere when it passes the centre closer
					// than the radius; the meeting point lies path ahead.
					float centre = distance + *(float*)(record + 56);
					float radius2 = Square(*(float*)(record + 56));
					float toClosest = centre * closing / speed;
					float miss2 = Square(centre) - Square(toClosest);
					float path = toClosest - (float)Math.Sqrt(Math.Max(radius2 - miss2, 0f));
					hits = toClosest > 0f && miss2 <= radius2 && path < speed * *(float*)(record + 80);
				}
				if (distance >= 0f && hits)
				{
					AddAssign(velocity, MultiplyAssign(&away, *(float*)(record + 72) * timeStep / (Square(distance) + *(float*)(record + 76))));
					MultiplyAssign(velocity, speed / Length(velocity));
				}
			}
		}

		/// <summary>
		/// TargetColor: the colour at 4, alpha at 16 and the rate at 20. Colour and alpha move
		/// toward their targets by rate · dt of the difference.
		/// </summary>
		internal static unsafe void ExecuteTargetColor(PATargetColor* action, ParticleGroup* pg)
		{
			float share = *(float*)((byte*)action + 20) * timeStep;
			for (int index = 0; index < *(int*)pg; index++)
			{
				byte* particle = (byte*)pg + 12 + index * 80;
				MoveToward((pVector*)(particle + 60), (pVector*)((byte*)action + 4), share);
				*(float*)(particle + 72) += (*(float*)((byte*)action + 16) - *(float*)(particle + 72)) * share;
			}
		}

		/// <summary>
		/// TargetSize: the size at 4, the rate vector at 16. Each size component moves toward the
		/// target by its rate · dt of the difference.
		/// </summary>
		internal static unsafe void ExecuteTargetSize(PATargetSize* action, ParticleGroup* pg)
		{
			float* target = (float*)((byte*)action + 4);
			for (int index = 0; index < *(int*)pg; index++)
			{
				float* size = (float*)((byte*)pg + 12 + index * 80 + 24);
				for (int axis = 0; axis < 3; axis++)
				{
					size[axis] += (target[axis] - size[axis]) * target[axis + 3] * timeStep;
				}
			}
		}
	}
}
