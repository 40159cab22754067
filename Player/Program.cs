// The start: does the host's (Unity's) part for the game and no more.
using System;

public static class Program
{
	public static int Main(string[] args)
	{
		Console.WriteLine("Player: the engine stand-in is not joined yet.");
		return 0;
	}
}
