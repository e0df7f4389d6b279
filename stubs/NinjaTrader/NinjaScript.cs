// Stand-in for NinjaTrader 8, the host program that loads this NinjaScript folder. It holds only
// the host members that the indicator and its generated code call; NinjaTrader itself supplies
// the real ones.
using System;
using NinjaTrader.Cbi;

namespace NinjaTrader.Cbi
{
	public enum LogLevel
	{
		Information
	}
}

namespace NinjaTrader.Data
{
}

namespace NinjaTrader.Gui.Chart
{
}

namespace NinjaTrader.Gui.Tools
{
}

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Active,
		Terminated
	}

	public interface ISeries<T>
	{
	}

	public static class NinjaScript
	{
		/// <summary>
		/// Writes the level and the message to standard output in place of the host's log.
		/// </summary>
		public static void Log(string message, LogLevel level)
		{
			Console.WriteLine(level + ": " + message);
		}
	}

	public abstract class MarketAnalyzerColumnBase
	{
		/// <summary>
		/// Hosts the indicator cache that the generated column methods look up.
		/// </summary>
		protected Indicators.Indicator indicator = new Indicators.Indicator();

		public ISeries<double> Input { get; set; }
	}
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public class PriceLevel
	{
	}
}
