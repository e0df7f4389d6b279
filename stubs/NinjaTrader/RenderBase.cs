// Stand-in for NinjaTrader 8, the host program that loads this NinjaScript folder. It holds only
// the host members that the indicator and its generated code call; NinjaTrader itself supplies
// the real ones. Its licence check, VendorLicense, always refuses.
using System;
using System.Windows.Threading;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui.NinjaScript
{
	public abstract class IndicatorRenderBase
	{
		protected IndicatorRenderBase()
		{
			Dispatcher = Dispatcher.CurrentDispatcher;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public State State { get; set; }
		public ISeries<double> Input { get; private set; }

		/// <summary>
		/// The dispatcher of the thread that created the script.
		/// </summary>
		public Dispatcher Dispatcher { get; private set; }

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		/// <summary>
		/// The stand-in holds no licences, so every check is refused.
		/// </summary>
		protected void VendorLicense(string vendorName, string productName, string vendorEmail, string vendorWebsite)
		{
			throw new UnauthorizedAccessException("No licence for " + productName + " from " + vendorName + ".");
		}

		public bool EqualsInput(ISeries<double> input)
		{
			return Equals(Input, input);
		}

		/// <summary>
		/// Gives the new indicator its input and appends it to the cache, so that the generated
		/// lookup finds the same instance on the next call with that input.
		/// </summary>
		protected T CacheIndicator<T>(T indicator, ISeries<double> input, ref T[] cache) where T : IndicatorRenderBase
		{
			indicator.Input = input;

			int length = cache == null ? 0 : cache.Length;
			Array.Resize(ref cache, length + 1);
			cache[length] = indicator;

			return indicator;
		}
	}

	public abstract class StrategyRenderBase
	{
		/// <summary>
		/// Hosts the indicator cache that the generated strategy methods look up.
		/// </summary>
		protected NinjaTrader.NinjaScript.Indicators.Indicator indicator = new NinjaTrader.NinjaScript.Indicators.Indicator();

		public ISeries<double> Input { get; set; }
	}
}
