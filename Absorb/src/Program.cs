/*
 * Starts the game after creating a bootstrap logger and registering a global exception handler
 * that logs to a startup log file in the working directory.
 */
using System;
using System.IO;
using SFML.Game.Framework.Logging;

namespace Absorb;

internal static class Program
{
	private static void Main(string[] args)
	{
		LogFactory.CreateLogger("absorb_bootstrap");
		Logger bootstrapLogger = LogFactory.GetLogger("absorb_bootstrap");
		GlobalExceptionLogger.Register(
			() => bootstrapLogger,
			() => Path.Combine(Environment.CurrentDirectory, "Absorb.Startup.log"),
			typeof(Program));

		new AbsorbGame().Run();
	}
}
