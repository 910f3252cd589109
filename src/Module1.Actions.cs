using System;

namespace ns
{
	internal partial class Module1
	{
		internal static unsafe bool uk(pDomain* domain, pVector* point) => throw new NotImplementedException("[domains]");
		internal static unsafe void tr(PAGravity* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tn(PADamping* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void to(PAExplosion* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tp(PAFollow* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tq(PAGravitate* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void ts(PAJet* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tu(PAMatchVelocity* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tv(PAMove* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tw(PAOrbitLine* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tx(PAOrbitPoint* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void ty(PARandomAccel* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void tz(PARandomDisplace* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void ua(PARandomVelocity* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void ui(PATargetVelocity* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void uj(PAVortex* action, ParticleGroup* pg) => throw new NotImplementedException("[forces]");
		internal static unsafe void ue(PASource* action, ParticleGroup* pg) => throw new NotImplementedException("[source]");
		internal static unsafe void tj(PABounce* action, ParticleGroup* pg) => throw new NotImplementedException("[source]");
		internal static unsafe void ti(PAAvoid* action, ParticleGroup* pg) => throw new NotImplementedException("[source]");
		internal static unsafe void ug(PATargetColor* action, ParticleGroup* pg) => throw new NotImplementedException("[source]");
		internal static unsafe void uh(PATargetSize* action, ParticleGroup* pg) => throw new NotImplementedException("[source]");
	}
}
