using System;
using ns;

internal static unsafe class Program
{
	private static void Main()
	{
		Console.WriteLine(Module1.lo);
	}
}
