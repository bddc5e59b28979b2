/*
 * Runs VerifyCommand on the console's writers; its result is the exit code.
 */
using System;

namespace EvdaFen.Verifier;

public static class Program
{
    public static int Main(string[] args) => VerifyCommand.Run(args, Console.Out, Console.Error);
}
