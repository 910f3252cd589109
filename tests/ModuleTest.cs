using System.Runtime.CompilerServices;

namespace Module1.Tests
{
	/// <summary>
	/// Mono runs a module initializer only in the first domain that touches the module, so each
	/// test makes sure its domain has run it, as the runtime does on load.
	/// </summary>
	public abstract class ModuleTest
	{
		protected ModuleTest()
		{
			StartModule();
		}

		internal static void StartModule()
		{
			RuntimeHelpers.RunModuleConstructor(typeof(ns.Module1).Module.ModuleHandle);
		}
	}
}
