#region Using declarations
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// The converter window that the indicator opens. Its controls are built in code because
	/// NinjaTrader compiles .cs files only. Convert runs WealthMetaStockToNT8ConverterCore over
	/// every convertible folder under the input root, off the UI thread.
	/// </summary>
	public class WealthMetaStockToNT8ConverterWindow : Window
	{
		private const string DefaultFolderPrefix = "MS_";

		private readonly TextBox inputRootBox = new TextBox();
		private readonly TextBox outputRootBox = new TextBox();
		private readonly TextBox folderPrefixBox = new TextBox { Text = DefaultFolderPrefix };
		private readonly Button convertButton = new Button
		{
			Content = "Convert",
			Padding = new Thickness(16, 4, 16, 4),
			Margin = new Thickness(0, 8, 0, 8),
			HorizontalAlignment = HorizontalAlignment.Left
		};
		private readonly TextBox logBox = new TextBox
		{
			IsReadOnly = true,
			TextWrapping = TextWrapping.Wrap,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};

		public WealthMetaStockToNT8ConverterWindow()
		{
			Title = "WealthMetaStockToNT8Converter";
			Width = 760;
			Height = 560;

			var fields = new StackPanel();
			AddField(fields, "Input root folder (a MetaStock binary or ASCII folder, or a folder above several):", inputRootBox);
			AddField(fields, "Output root folder:", outputRootBox);
			AddField(fields, "Folder prefix:", folderPrefixBox);
			fields.Children.Add(convertButton);

			var disclaimer = new TextBlock
			{
				Text = WealthMetaStockToNT8ConverterCore.GetDisclaimerText(),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 8, 0, 0)
			};

			var layout = new DockPanel { Margin = new Thickness(10) };
			DockPanel.SetDock(fields, Dock.Top);
			DockPanel.SetDock(disclaimer, Dock.Bottom);
			layout.Children.Add(fields);
			layout.Children.Add(disclaimer);
			// The last child fills the space that is left.
			layout.Children.Add(logBox);

			Content = layout;

			convertButton.Click += OnConvertClick;
		}

		private static void AddField(Panel panel, string label, TextBox box)
		{
			panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });
			panel.Children.Add(box);
		}

		private void OnConvertClick(object sender, RoutedEventArgs e)
		{
			string inputRoot = inputRootBox.Text.Trim();
			string outputRoot = outputRootBox.Text.Trim();
			string folderPrefix = folderPrefixBox.Text.Trim();

			if (string.IsNullOrWhiteSpace(inputRoot) || !Directory.Exists(inputRoot))
			{
				AppendLog("Input root folder is empty or does not exist: " + inputRoot);
				return;
			}

			if (string.IsNullOrWhiteSpace(outputRoot))
			{
				AppendLog("Output root folder is empty.");
				return;
			}

			// One run at a time; the worker enables the button again when it ends.
			convertButton.IsEnabled = false;
			Task.Run(() => ConvertAll(inputRoot, outputRoot, folderPrefix));
		}

		/// <summary>
		/// Runs on a worker thread. Every failure ends as a log line, so nothing escapes the
		/// worker.
		/// </summary>
		private void ConvertAll(string inputRoot, string outputRoot, string folderPrefix)
		{
			WealthMetaStockToNT8ConverterCore.StatusLogger logger = AppendLog;
			int folders = 0;
			int filesWritten = 0;
			int totalBars = 0;
			int duplicatesSkipped = 0;

			try
			{
				logger("Converting " + inputRoot + " into " + outputRoot);

				foreach (string folder in WealthMetaStockToNT8ConverterCore.FindConvertibleFolders(inputRoot))
				{
					WealthMetaStockToNT8ConverterCore.WealthConvertResult result =
						WealthMetaStockToNT8ConverterCore.ConvertOneFolder(folder, inputRoot, outputRoot, folderPrefix, logger);

					folders++;
					filesWritten += result.FilesWritten;
					totalBars += result.TotalBars;
					duplicatesSkipped += result.DuplicateMappedSymbolsSkipped;
				}

				if (folders == 0)
				{
					logger("No convertible MetaStock binary or ASCII folder found under: " + inputRoot);
				}
				else
				{
					logger("Done: folders=" + folders +
						   " | filesWritten=" + filesWritten +
						   " | bars=" + totalBars +
						   " | duplicateSymbolsSkipped=" + duplicatesSkipped);
				}
			}
			catch (Exception ex)
			{
				logger("Conversion failed: " + ex.Message);
			}
			finally
			{
				Dispatcher.BeginInvoke((Action)(() => convertButton.IsEnabled = true));
			}
		}

		/// <summary>
		/// Safe from any thread: the line reaches the log box through the window's Dispatcher and
		/// goes on to the NinjaTrader log.
		/// </summary>
		private void AppendLog(string message)
		{
			Dispatcher.BeginInvoke((Action)(() =>
			{
				logBox.AppendText(message + Environment.NewLine);
				logBox.ScrollToEnd();
			}));

			WealthMetaStockToNT8Converter.WriteToNt8Log(message);
		}
	}
}
