/*
 * Hosts a tool window inside an indicator that does no per-bar work. When an instance becomes
 * active it records itself as the static owner, then opens one shared
 * WealthMetaStockToNT8ConverterWindow on its dispatcher, or brings the existing window forward.
 * WriteToNt8Log relies on that owner's Dispatcher to post messages to the NinjaTrader log.
 * Termination clears the owner only if it is still this instance. The generated region at the end
 * gives indicators, market analyzer columns and strategies cached factory methods.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
		public class WealthMetaStockToNT8Converter : Indicator
		{
			/// <summary>
			/// These vendor constants are passed to VendorLicense during SetDefaults.
			/// </summary>
			private const string VendorName = "JalvoDex";
			private const string ProductName = "WealthMetaStockToNT8Converter";
			private const string VendorEmail = "support@jalvodex.example";
			private const string VendorWebsite = "www.jalvodex.example";
			private const string MetaStockDisclaimer = "MetaStock® is a registered trademark of its respective owner(s). This software is not affiliated with, endorsed by, or sponsored by the MetaStock brand owner(s). It is designed solely to be compatible with MetaStock data formats.";

			/// <summary>
			/// Static, so all instances share at most one window, and every access goes through
			/// locker.
			/// </summary>
			private static WealthMetaStockToNT8ConverterWindow window;
			private static readonly object locker = new object();
			/// <summary>
			/// Holds the most recently activated instance, and is null before any activation or
			/// after that instance terminates.
			/// </summary>
			private static WealthMetaStockToNT8Converter ownerIndicator;

			/// <summary>
			/// Copies the owner into a local so a concurrent termination cannot null it between the
			/// check and the BeginInvoke call. With no owner the message is dropped. Logging is
			/// queued asynchronously, and failures in both the post and the log call are swallowed.
			/// </summary>
			internal static void WriteToNt8Log(string message)
			{
				try
				{
					WealthMetaStockToNT8Converter owner = ownerIndicator;
					if (owner == null)
						return;

					owner.Dispatcher.BeginInvoke((Action)(() =>
					{
						try { NinjaTrader.NinjaScript.NinjaScript.Log(message, LogLevel.Information); } catch { }
					}));
				}
				catch { }
			}

			protected override void OnStateChange()
			{
				if (State == State.SetDefaults)
				{
					Name = ProductName;
					Description = "Converts MetaStock® binary folders or MetaStock-compatible ASCII TXT/CSV folders into NT8 ASCII .Last.txt files and creates NT8 symbol import text files." + Environment.NewLine + Environment.NewLine + MetaStockDisclaimer;
					IsOverlay = true;
					DisplayInDataBox = false;
					IsSuspendedWhileInactive = true;
					VendorLicense(VendorName, ProductName, VendorEmail, VendorWebsite);
				}
			else if (State == State.Active)
			{
				// Later activations overwrite this, so logging follows the newest active instance.
				ownerIndicator = this;
				// Window handling is queued on this indicator's Dispatcher instead of running
				// inside OnStateChange.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					lock (locker)
					{
						// A second activation, for example on another chart, reuses the open
						// window instead of opening another.
						if (window != null)
						{
							try { window.Activate(); } catch { }
							return;
						}

						window = new WealthMetaStockToNT8ConverterWindow();
						// Clearing the field under the same lock lets the next activation create a
						// fresh window.
						window.Closed += (sender, args) => { lock (locker) { window = null; } };
						window.Show();
					}
				}));
			}
				else if (State == State.Terminated)
				{
					// The check stops an older instance's termination from clearing a newer
					// instance's ownership.
					if (ownerIndicator == this)
						ownerIndicator = null;
				}
		}

		protected override void OnBarUpdate()
		{
			// This tool is not an execution indicator.
		}
		}
}

#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		/// <summary>
		/// Holds the instances already created, so a repeated call with the same input returns the
		/// stored instance.
		/// </summary>
		private WealthMetaStockToNT8Converter[] cacheWealthMetaStockToNT8Converter;

		public WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter()
		{
			return WealthMetaStockToNT8Converter(Input);
		}

		public WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter(ISeries<double> input)
		{
			// Scans the cache for an instance whose input matches and returns it. Otherwise
			// CacheIndicator creates a new instance and stores it.
			if (cacheWealthMetaStockToNT8Converter != null)
				for (int idx = 0; idx < cacheWealthMetaStockToNT8Converter.Length; idx++)
					if (cacheWealthMetaStockToNT8Converter[idx] != null &&  cacheWealthMetaStockToNT8Converter[idx].EqualsInput(input))
						return cacheWealthMetaStockToNT8Converter[idx];
			return CacheIndicator<WealthMetaStockToNT8Converter>(new WealthMetaStockToNT8Converter(), input, ref cacheWealthMetaStockToNT8Converter);
		}
	}
}

namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns
{
	public partial class MarketAnalyzerColumn : MarketAnalyzerColumnBase
	{
		/// <summary>
		/// Forwards to the hosted indicator's factory, so the column shares that indicator's cache.
		/// </summary>
		public Indicators.WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter()
		{
			return indicator.WealthMetaStockToNT8Converter(Input);
		}

		public Indicators.WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter(ISeries<double> input )
		{
			return indicator.WealthMetaStockToNT8Converter(input);
		}
	}
}

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class Strategy : NinjaTrader.Gui.NinjaScript.StrategyRenderBase
	{
		/// <summary>
		/// Forwards to the strategy's hosted indicator, which looks up or creates the instance in
		/// the same way.
		/// </summary>
		public Indicators.WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter()
		{
			return indicator.WealthMetaStockToNT8Converter(Input);
		}

		public Indicators.WealthMetaStockToNT8Converter WealthMetaStockToNT8Converter(ISeries<double> input )
		{
			return indicator.WealthMetaStockToNT8Converter(input);
		}
	}
}

#endregion
