/*
 * Turns logs, result text, tag/value pairs and a verification-result byte array into WPF content:
 * flow-document runs, grids, tooltips and popups. renderLogs and renderResults create a
 * FlowDocument whose first block is a monospace Paragraph, or append to one passed back in.
 * renderTLVTable has no create branch, so it needs a document with a Paragraph as its first block,
 * such as one from renderResults. Text runs are built by generateFormattedResult and
 * generateFormattedData, which add hover highlighting, tooltips and right-click handlers. Every
 * right-click handler here first closes the popups in the static openPopups list, then opens and
 * registers its own, so at most one listed popup is open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Navigation;
using System.Windows.Input;
using contact_emv_demo;

namespace contact_emv_demo
{
    /// <summary>
    /// All members are static. The only shared state is openPopups and previousSpecialTagsWindow,
    /// so popups and windows opened from any rendered document interact with each other.
    /// </summary>
    class Renderers
    {
        /// <summary>
        /// With a null document it creates one holding a single monospace Paragraph. Otherwise it
        /// appends to that document's first block, which must be a Paragraph, as this method and
        /// renderResults create. Each log becomes a two-column Grid placed inline, so passing the
        /// returned document back in on the next call keeps every log in one paragraph. An empty
        /// list gives an empty paragraph, or leaves a passed document unchanged.
        /// </summary>
        public static FlowDocument renderLogs(List<LogModel> logs, FlowDocument LogMarkup)
        {
            if (LogMarkup == null)
            {
                FlowDocument LogMarkup_local = new FlowDocument();
                Paragraph LogMarkupParagraph = new Paragraph();
                // WPF reads the comma-separated names as a fallback chain and uses the first
                // family available, ending with the generic monospace family, so hex bytes line up
                // in columns.
                LogMarkupParagraph.FontFamily = new FontFamily("Lucida Console, Courier New, Courier, monospace");

                foreach (LogModel log in logs)
                {
                    LogMarkupParagraph.Inlines.Add(generateFormattedLog(log));
                }

                LogMarkup_local.Blocks.Add(LogMarkupParagraph);
                return LogMarkup_local;
            }
            else
            {
                // The cast assumes the layout built by the null branch above; a document whose
                // first block is not a Paragraph would throw InvalidCastException here.
                Paragraph LogMarkupParagraph = (Paragraph)LogMarkup.Blocks.FirstBlock;

                foreach (LogModel log in logs)
                {
                    LogMarkupParagraph.Inlines.Add(generateFormattedLog(log));
                }

                return LogMarkup;
            }
        }

        /// <summary>
        /// Same create-or-append pattern as renderLogs, but each ResultTextModel becomes a single
        /// Run rather than a grid. Line breaks therefore come only from each model's own line-feed
        /// flag, handled in generateFormattedResult.
        /// </summary>
        public static FlowDocument renderResults(List<ResultTextModel> results, FlowDocument ResultMarkup)
        {
            if (ResultMarkup == null)
            {
                FlowDocument ResultMarkup_local = new FlowDocument();
                Paragraph ResultMarkupParagraph = new Paragraph();
                // Same monospace fallback chain as the log view, so results and logs share one
                // look.
                ResultMarkupParagraph.FontFamily = new FontFamily("Lucida Console, Courier New, Courier, monospace");

                foreach (ResultTextModel result in results)
                {
                    ResultMarkupParagraph.Inlines.Add(generateFormattedResult(result));
                }

                ResultMarkup_local.Blocks.Add(ResultMarkupParagraph);
                return ResultMarkup_local;
            }
            else
            {
                Paragraph ResultMarkupParagraph = (Paragraph)ResultMarkup.Blocks.FirstBlock;

                foreach (ResultTextModel result in results)
                {
                    ResultMarkupParagraph.Inlines.Add(generateFormattedResult(result));
                }

                return ResultMarkup;
            }
        }

        /// <summary>
        /// Builds one bitmap legend per byte, byte 1 first, in a TextBlock wrapped in a
        /// ContentControl. The loop runs to TVRData.value.Count, but TVR_LEGENDS has five entries,
        /// so the value must hold at most five bytes; fewer bytes simply show fewer sections.
        /// </summary>
        public static ContentControl renderTVR(TLVDataModel TVRData)
        {
            ContentControl cc = new ContentControl();
            TextBlock tb = new TextBlock();
            string[][] TVR_LEGENDS = new string[][]{ TVR_BYTE_1_LEGEND, TVR_BYTE_2_LEGEND, TVR_BYTE_3_LEGEND, TVR_BYTE_4_LEGEND, TVR_BYTE_5_LEGEND };

            // Generates labels with corresponding bitmaps for each byte of TVR starting from most significant to least significant
            for (int TVR_BYTE_INDEX = 0; TVR_BYTE_INDEX < TVRData.value.Count; TVR_BYTE_INDEX++)
            {
                // Labels are 1-based for display while the index stays 0-based for TVR_LEGENDS;
                // e.g. index 0 prints "Byte 1" and uses TVR_BYTE_1_LEGEND.
                tb.Inlines.Add(new Run(String.Format("Byte {0}:\r\n\r\n", TVR_BYTE_INDEX + 1)) { FontWeight = FontWeights.Bold });
                tb.Inlines.Add(generateBitmapLegend(TVRData.value[TVR_BYTE_INDEX], TVR_LEGENDS[TVR_BYTE_INDEX]));
                tb.Inlines.Add("\r\n");
            }

            cc.Content = tb;

            return cc;
        }

        /// <summary>
        /// Appends a collapsible Tag/Value grid for TLVs to the first Paragraph of ResultMarkup.
        /// isEncrypted applies to every value in the call. deviceEncryptionSettings is not copied:
        /// the encrypted-value handler writes DATA into this same dictionary, so the caller's
        /// dictionary holds the last right-clicked value.
        /// </summary>
        public static FlowDocument renderTLVTable(Dictionary<string, string> TLVs, bool isEncrypted, Dictionary<Enums.ENCRYPTION_SETTINGS, string> deviceEncryptionSettings, FlowDocument ResultMarkup)
        {
            //Create and add TLV Table to the UI

            int numTLVs = TLVs.Count;
            Grid TLVTable = new Grid();

            //1. generate a grid with two columns (Name and Value) and a header row plus one row per TLV
            TLVTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            TLVTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            // Row 0 is the header and rows 1..n hold one TLV each, in the dictionary's enumeration
            // order; e.g. three TLVs give four auto-height rows.
            for (int i = 0; i < numTLVs + 1; i++) TLVTable.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            //2. generate table header
            Label headerName = new Label { Content = "Tag", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            // Every cell gets the same half-unit black border and padding, so adjacent cells draw
            // a grid of lines.
            Border headerNameBorder = wrapInBorder(headerName, Brushes.Black, new Thickness(0.5), new Thickness(0, 5, 5, 5));
            Grid.SetColumn(headerNameBorder, 0);
            Grid.SetRow(headerNameBorder, 0);
            TLVTable.Children.Add(headerNameBorder);
            Label headerValue = new Label { Content = "Value", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            Border headerValueBorder = wrapInBorder(headerValue, Brushes.Black, new Thickness(0.5), new Thickness(0, 5, 5, 5));
            Grid.SetColumn(headerValueBorder, 1);
            Grid.SetRow(headerValueBorder, 0);
            TLVTable.Children.Add(headerValueBorder);

            //3: iterate through the TLVs
            int row = 1;
            foreach (KeyValuePair<string, string> TLV in TLVs)
            {
                //3a. generate name cell
                ResultTextModel nameResult = new ResultTextModel(TLV.Key, null, false, true, true, true, Brushes.Blue);
                Run nameFormatted = generateFormattedResult(nameResult);
                // When the database has no entry, the name line is skipped and the plain value
                // tooltip gets an empty description.
                TLVDatabaseModel tagInfo = TLVDatabaseModel.getTLVDataFromDatabase(TLV.Key);
                string nameDescription = tagInfo != null ? tagInfo.description : "";
                string tagName = tagInfo != null ? tagInfo.name : null;

                RichTextBox nameCell = wrapInRichTextBox(nameFormatted, new Thickness(0), Brushes.Black);
                Border nameCellBorder = wrapInBorder(nameCell, Brushes.Black, new Thickness(0.5), new Thickness(0, 5, 5, 5));

                if (tagName != null)
                {
                    // The name is appended to the Paragraph that wrapInRichTextBox built around
                    // nameFormatted, so tag and name appear on two lines in one cell.
                    Paragraph paragraph = (Paragraph) nameCell.Document.Blocks.FirstBlock;
                    paragraph.Inlines.Add(String.Format("\r\n{0}", tagName));
                }

                Grid.SetColumn(nameCellBorder, 0);
                Grid.SetRow(nameCellBorder, row);
                TLVTable.Children.Add(nameCellBorder);

                //4. generate value cell
                //4a. special tags are clickable w. right-click only
                //4b. encrypted values must be right-clickable as well
                if (!isEncrypted)
                {
                    ResultTextModel valueResult;
                    Run valueFormatted;
                    
                    // Values are uppercased for display. The lambda below captures the loop
                    // variable TLV, which C# gives a fresh copy on each iteration, so each handler
                    // opens the popup for its own key.
                    if (Utils.isSpecialTag(TLV.Key))
                    {
                        valueResult = new ResultTextModel(TLV.Value.ToUpper(), "Right-click for more information.", false, true, true, false, Brushes.DarkRed);
                        valueFormatted = generateFormattedResult(valueResult);
                        valueFormatted.MouseRightButtonDown += (object sender, MouseButtonEventArgs e) => {
                            Popup specialTagsPopup = generateSpecialTagPopup(TLV.Key);

                            // Listed popups are closed before the new one opens and is registered,
                            // so right-clicking one cell after another does not stack popups.
                            closeOpenPopups();
                            specialTagsPopup.IsOpen = true;
                            openPopups.Add(specialTagsPopup);
                        };
                    }
                    else
                    {
                        valueResult = new ResultTextModel(TLV.Value.ToUpper(), nameDescription, false, true, false, false, Brushes.DarkRed);
                        valueFormatted = generateFormattedResult(valueResult);
                    }

                    RichTextBox valueCell = wrapInRichTextBox(valueFormatted, new Thickness(0.5, 0, 0, 0), Brushes.Black);
                    Border valueCellBorder = wrapInBorder(valueCell, Brushes.Black, new Thickness(0.5), new Thickness(0, 5, 5, 5));
                    Grid.SetColumn(valueCellBorder, 1);
                    // Both value branches advance row after placing the value cell, which keeps
                    // each name cell and value cell on the same row.
                    Grid.SetRow(valueCellBorder, row++);
                    TLVTable.Children.Add(valueCellBorder);
                }
                else
                {
                    // Encrypted values keep their original case, and every one gets a right-click
                    // handler whatever its tag.
                    ResultTextModel valueResult = new ResultTextModel(TLV.Value, "Right-click for more information.", false, true, true, false, Brushes.DarkRed);
                    Run valueFormatted = generateFormattedResult(valueResult);
                    valueFormatted.MouseRightButtonDown += (object sender, MouseButtonEventArgs e) => {
                        // The value is read from the clicked Run at click time, so the popup
                        // reflects the exact text that was right-clicked.
                        string value = ((Run) sender).Text;

                        // Remove then Add replaces an earlier DATA entry. Add alone would throw
                        // ArgumentException once the key exists, while Remove on a missing key
                        // just returns false.
                        deviceEncryptionSettings.Remove(Enums.ENCRYPTION_SETTINGS.DATA);
                        deviceEncryptionSettings.Add(Enums.ENCRYPTION_SETTINGS.DATA, value);

                        // The popup is built only after DATA is updated, so its decrypt link
                        // carries the value from this click.
                        Popup encryptionPopup = generateRichValuePopup(deviceEncryptionSettings);

                        closeOpenPopups();
                        encryptionPopup.IsOpen = true;
                        openPopups.Add(encryptionPopup);
                    };

                    RichTextBox valueCell = wrapInRichTextBox(valueFormatted, new Thickness(0.5, 0, 0, 0), Brushes.Black);
                    Border valueCellBorder = wrapInBorder(valueCell, Brushes.Black, new Thickness(0.5), new Thickness(0, 5, 5, 5));
                    Grid.SetColumn(valueCellBorder, 1);
                    Grid.SetRow(valueCellBorder, row++);
                    TLVTable.Children.Add(valueCellBorder);
                }
            }

            // The cast assumes the first block is a Paragraph, as renderResults and renderLogs
            // create; a null ResultMarkup would throw here.
            Paragraph ResultMarkupParagraph = (Paragraph)ResultMarkup.Blocks.FirstBlock;

            Button toggleTableView = new Button()
            {
                ToolTip = "Toggle the table view for the above TLVs.",
                Content = "⯈ Table View",
                Background = Brushes.Transparent,
                Padding = new Thickness(5)
            };

            // The closure captures this call's TLVTable and button, so each appended table has its
            // own toggle. Visibility is mirrored in the button background and arrow glyph.
            toggleTableView.Click += (object sender, RoutedEventArgs e) =>
            {
                if (TLVTable.Visibility == Visibility.Collapsed)
                {
                    TLVTable.Visibility = Visibility.Visible;
                    toggleTableView.Background = Brushes.LightBlue;
                    toggleTableView.Content = "⯆ Table View";
                }
                else
                {
                    TLVTable.Visibility = Visibility.Collapsed;
                    toggleTableView.Background = Brushes.Transparent;
                    toggleTableView.Content = "⯈ Table View";
                }
            };

            // The table starts collapsed to match the button's initial right arrow and transparent
            // background. If one of these changes, the other must change too, or the first click
            // will look inverted.
            TLVTable.Visibility = Visibility.Collapsed;

            // The button and the grid are added as inline UI elements between line breaks, so the
            // table sits on its own line under the toggle.
            ResultMarkupParagraph.Inlines.Add("\r\n");
            ResultMarkupParagraph.Inlines.Add(toggleTableView);
            ResultMarkupParagraph.Inlines.Add("\r\n");
            ResultMarkupParagraph.Inlines.Add(TLVTable);
            ResultMarkupParagraph.Inlines.Add("\r\n");

            return ResultMarkup;
        }

        /// <summary>
        /// Left column: the timestamp, then each data-stream piece, each followed by a space. Right
        /// column: the summary. Both columns are borderless RichTextBoxes of equal star width, so
        /// the pair reads as plain text split down the middle.
        /// </summary>
        private static Grid generateFormattedLog(LogModel log)
        {
            //build grid to format log
            Grid formattedLog = new Grid();
            formattedLog.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            formattedLog.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });

            Span logData = new Span();
            // The summary is passed in so the timestamp can show it as a tooltip, besides showing
            // it in the right column.
            logData.Inlines.Add(generateFormattedTimestamp(log.timestamp, log.summary));
            logData.Inlines.Add(new Run(" "));

            foreach (DataStreamModel data in log.dataStream)
            {
                logData.Inlines.Add(generateFormattedData(data));
                logData.Inlines.Add(new Run(" "));
            }

            RichTextBox logDataRTB = new RichTextBox(new FlowDocument(new Paragraph(logData))) { BorderThickness = new Thickness(0) };
            Grid.SetColumn(logDataRTB, 0);
            formattedLog.Children.Add(logDataRTB);

            RichTextBox summaryRTB = new RichTextBox(new FlowDocument(new Paragraph(new Run(log.summary)))) { BorderThickness = new Thickness(0) };
            Grid.SetColumn(summaryRTB, 1);
            formattedLog.Children.Add(summaryRTB);

            return formattedLog;
        }

        /// <summary>
        /// The timestamp is gray and shows the summary as its tooltip. A new Style with a
        /// mouse-over trigger turns the background light pink while the pointer is over the run.
        /// </summary>
        private static Run generateFormattedTimestamp(String timestamp, String summary)
        {
            Run formattedTimestamp = new Run();
            Style style = new Style();
            Setter setter = new Setter(Run.BackgroundProperty, Brushes.LightPink);
            Trigger trigger = new Trigger { Property = Run.IsMouseOverProperty, Value = true, Setters = { setter } };
            style.Triggers.Add(trigger);

            formattedTimestamp.Text = timestamp;
            formattedTimestamp.ToolTip = summary;
            formattedTimestamp.Foreground = Brushes.DarkGray;
            formattedTimestamp.Style = style;

            return formattedTimestamp;
        }

        private static Run generateFormattedData(DataStreamModel data)
        {
            Run formattedData = new Run();
            Style style = new Style();
            Setter setter = new Setter(Run.BackgroundProperty, Brushes.LightPink);
            Trigger trigger = new Trigger { Property = Run.IsMouseOverProperty, Value = true, Setters = { setter } };
            style.Triggers.Add(trigger);

            // Bold comes from a style setter rather than a local FontWeight. That works because
            // nothing here sets FontWeight locally, and a local value would override it.
            if (data.type == DataStreamModel.DATA_TYPE.COMMAND || data.type == DataStreamModel.DATA_TYPE.RESPONSE)
            {
                style.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.Bold));
            }

            // The colour is picked by data type, and types not listed fall through to DarkRed.
            // Examples: DATA_LENGTH gives DarkGoldenrod; COMMAND gives DarkSlateGray and bold;
            // RESPONSE gives DarkRed and bold.
            SolidColorBrush foreground = data.type == DataStreamModel.DATA_TYPE.RAW || data.type == DataStreamModel.DATA_TYPE.ETX ? Brushes.DarkOrchid :
                                        data.type == DataStreamModel.DATA_TYPE.DATA_LENGTH ? Brushes.DarkGoldenrod :
                                        data.type == DataStreamModel.DATA_TYPE.COMMAND ? Brushes.DarkSlateGray :
                                        data.type == DataStreamModel.DATA_TYPE.LRC ? Brushes.Teal :
                                        data.type == DataStreamModel.DATA_TYPE.CHECKSUM ? Brushes.MidnightBlue :
                                        Brushes.DarkRed;

            formattedData.Text = data.value;
            // The data piece's context string becomes its tooltip.
            formattedData.ToolTip = data.context;
            formattedData.Foreground = foreground;
            formattedData.Style = style;

            return formattedData;
        }

        /// <summary>
        /// Turns a ResultTextModel into one Run; used by renderResults and by both columns of the
        /// TLV table. The tooltip is decided in order: a rich tag card or a plain text tooltip,
        /// then, for a special correspondingTag, the right-click hint replaces it. A special tag
        /// also sets isBold on the passed model itself, so the caller's object changes.
        /// </summary>
        private static Run generateFormattedResult(ResultTextModel result)
        {
            Run formattedResult = new Run();
            // This empty ToolTip is kept as-is when the rich lookup below finds no entry.
            ToolTip tooltip = new ToolTip();
            Style style = new Style();

            //add highlight on hover
            if (result.isHighlightOnHover)
            {
                Setter setter = new Setter(Run.BackgroundProperty, Brushes.LightPink);
                Trigger trigger = new Trigger { Property = Run.IsMouseOverProperty, Value = true, Setters = { setter } };
                style.Triggers.Add(trigger);
            }

            if (result.isUseRichTooltip)
            {
                // The run's own text is the lookup key, so this path suits runs whose text is a
                // tag.
                TLVDatabaseModel tagInfo = TLVDatabaseModel.getTLVDataFromDatabase(result.text);
                if (tagInfo != null)
                {
                    tooltip = generateRichTagTooltip(tagInfo);
                    // ShowDuration is in milliseconds, so the rich card stays up for 20 seconds
                    // while hovered. It is set through the style because the value only matters
                    // together with the rich tooltip.
                    style.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 20000));
                    formattedResult.MouseRightButtonDown += (object sender, MouseButtonEventArgs e) => {
                        // The tag is read from the Run's text at click time, and generateTagPopup
                        // strips spaces from it.
                        Popup popup = generateTagPopup(((Run)sender).Text);

                        closeOpenPopups();
                        popup.IsOpen = true;
                        openPopups.Add(popup);
                    };
                }
            }
            else
            {
                // A null tooltipText gives no tooltip at all rather than an empty box.
                if (result.tooltipText == null) tooltip = null;
                else tooltip.Content = result.tooltipText;
            }

            if (result.correspondingTag != null)
            {
                // The tag key is the raw bytes as uppercase two-digit hex joined without
                // separators; e.g. bytes {0x01, 0xAB} give "01AB".
                string tag = String.Concat(result.correspondingTag.rawData.ToArray().Select(b => b.ToString("X2")));

                if (Utils.isSpecialTag(tag))
                {
                    result.isBold = true;
                    // The plain-text path may have left the tooltip null, so a new one is created
                    // before the hint is set.
                    if (tooltip == null) tooltip = new ToolTip();
                    tooltip.Content = "Right-click for more information.";
                    formattedResult.MouseRightButtonDown += (object sender, MouseButtonEventArgs e) => {
                        Popup popup = generateSpecialTagPopup(tag);

                        closeOpenPopups();
                        popup.IsOpen = true;
                        openPopups.Add(popup);
                    };
                }
            }

            // The line feed is appended only to the displayed text; the tag lookup above used
            // result.text without it.
            formattedResult.Text = result.text + (result.isAddLineFeed ? "\r\n" : "");
            formattedResult.ToolTip = tooltip;
            formattedResult.FontWeight = result.isBold ? FontWeights.Bold : FontWeights.Normal;
            // A null textColor falls back to black.
            formattedResult.Foreground = result.textColor ?? Brushes.Black;
            formattedResult.Style = style;

            return formattedResult;
        }

        /// <summary>
        /// Builds the hover card for a known tag. It is a two-column, five-row grid: tag, name and
        /// description rows with a bold label beside a wrapping value, then a divider and a hint
        /// that both span both columns. Star row heights split the space evenly.
        /// </summary>
        private static ToolTip generateRichTagTooltip(TLVDatabaseModel TLVData)
        {
            //generate tooltip UI for 'tag' run element
            ToolTip tooltip = new ToolTip();
            StackPanel tooltipPanel = new StackPanel();

            //build tooltip grid
            Grid tooltipGrid = new Grid();
            tooltipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tooltipGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock tagKey = new TextBlock { Text = "Tag:", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 10, 5) };
            Grid.SetColumn(tagKey, 0);
            Grid.SetRow(tagKey, 0);
            tooltipGrid.Children.Add(tagKey);
            TextBlock tagValue = new TextBlock { Text = TLVData.tag, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(tagValue, 1);
            Grid.SetRow(tagValue, 0);
            tooltipGrid.Children.Add(tagValue);

            TextBlock nameKey = new TextBlock { Text = "Name:", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 10, 5) };
            Grid.SetColumn(nameKey, 0);
            Grid.SetRow(nameKey, 1);
            tooltipGrid.Children.Add(nameKey);
            TextBlock nameValue = new TextBlock { Text = TLVData.name, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(nameValue, 1);
            Grid.SetRow(nameValue, 1);
            tooltipGrid.Children.Add(nameValue);

            TextBlock descriptionKey = new TextBlock { Text = "Description:", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 10, 5) };
            Grid.SetColumn(descriptionKey, 0);
            Grid.SetRow(descriptionKey, 2);
            tooltipGrid.Children.Add(descriptionKey);
            TextBlock descriptionValue = new TextBlock { Text = TLVData.description, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(descriptionValue, 1);
            Grid.SetRow(descriptionValue, 2);
            tooltipGrid.Children.Add(descriptionValue);

            // The divider is a Border with only a top edge, which draws a single silver line
            // between the data rows and the hint.
            Border divider = new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 8, 0, 8) };
            Grid.SetColumn(divider, 0);
            Grid.SetColumnSpan(divider, 2);
            Grid.SetRow(divider, 3);
            tooltipGrid.Children.Add(divider);

            TextBlock additionalInfo = new TextBlock { Text = "Right-click the tag for more information.", FontStyle = FontStyles.Italic };
            Grid.SetColumn(additionalInfo, 0);
            Grid.SetColumnSpan(additionalInfo, 2);
            Grid.SetRow(additionalInfo, 4);
            tooltipGrid.Children.Add(additionalInfo);

            //add tooltip ui to tooltip stackpanel
            tooltipPanel.Children.Add(tooltipGrid);

            //add data to tooltip
            tooltip.Content = tooltipPanel;

            return tooltip;
        }

        /// <summary>
        /// Builds a popup, shown at the mouse position, with three links. Spaces are removed first,
        /// so "AB CD" and "ABCD" give the same link targets and labels.
        /// </summary>
        private static Popup generateTagPopup(string tag)
        {
            tag = tag.Replace(" ", "");

            //generate popup UI for 'tag' run element
            Popup popup = new Popup { Placement = PlacementMode.Mouse, PopupAnimation = PopupAnimation.Slide, MaxWidth = 300 };
            StackPanel popupPanel = new StackPanel { Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };

            //generate close button
            Button closePopup = new Button { HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Colors.Transparent), BorderBrush = new SolidColorBrush(Colors.Transparent), Content = "X", Padding = new Thickness(10) };
            // The close button only sets IsOpen to false; the popup stays in openPopups until the
            // next closeOpenPopups call clears the list.
            closePopup.Click += (object sender, RoutedEventArgs e) => {
                popup.IsOpen = false;
            };

            Border border = new Border { BorderBrush = new SolidColorBrush(Colors.Beige), Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };
            TextBlock popupData = new TextBlock { Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap };

            //add links to popup
            Hyperlink hyperlink1 = new Hyperlink();
            // The first two links embed the tag in their query; the third always points to the
            // same page, whatever the tag.
            hyperlink1.NavigateUri = new Uri(String.Format("https://www.google.com/search?q={0} EMV Tag", tag));
            hyperlink1.RequestNavigate += Hyperlink_RequestNavigate;
            hyperlink1.Inlines.Add(String.Format("Google search on '{0} EMV Tag'", tag));

            Hyperlink hyperlink2 = new Hyperlink();
            hyperlink2.NavigateUri = new Uri(String.Format("http://www.emvlab.org/emvtags/?number={0}", tag));
            hyperlink2.RequestNavigate += Hyperlink_RequestNavigate;
            hyperlink2.Inlines.Add("www.emvlab.org");

            Hyperlink hyperlink3 = new Hyperlink();
            hyperlink3.NavigateUri = new Uri("http://tvr-decoder.appspot.com/t/home");
            hyperlink3.RequestNavigate += Hyperlink_RequestNavigate;
            hyperlink3.Inlines.Add("tvr-decoder.appspot.com");

            popupData.Inlines.Clear();
            popupData.Inlines.Add(hyperlink1);
            popupData.Inlines.Add(new LineBreak());
            popupData.Inlines.Add(String.Format("'{0}' at ", tag));
            popupData.Inlines.Add(hyperlink2);
            popupData.Inlines.Add(new LineBreak());
            popupData.Inlines.Add(String.Format("'{0}' at ", tag));
            popupData.Inlines.Add(hyperlink3);
            border.Child = popupData;

            popupPanel.Children.Add(closePopup);
            popupPanel.Children.Add(border);

            popup.Child = popupPanel;

            return popup;
        }

        /// <summary>
        /// Shared by every hyperlink here. It hands the absolute URI to Process.Start so it opens
        /// outside the app, and marks the event handled so the Hyperlink does not also try to
        /// navigate inside WPF.
        /// </summary>
        private static void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Emits eight rows, one per bit from the most significant down. Each row shows the bit's
        /// value in its own column, dashes elsewhere, and legend[bit], with a yellow background
        /// when the bit is set; legend needs at least eight entries. Trace for 0x40: row 0 (mask
        /// 0x80) is "0-------" and plain; row 1 (mask 0x40) is "-1------", yellow, with legend[1].
        /// </summary>
        private static Span generateBitmapLegend(byte byteValue, string[] legend)
        {
            Span formattedLegend = new Span();
            string bitmap = "1-------";

            byte mask = 0x80;
            // The compound shift keeps mask a byte, stepping 0x80, 0x40 … 0x01, so the mask and
            // the legend index move together.
            for (int bit = 0; bit < 8; bit++, mask >>= 1) //bit mask
            {
                string pattern = @"[01]";
                // The string has a single 0 or 1 at any time, and the regex overwrites it with
                // this bit's value. The leading "1" is only a placeholder that the first pass
                // replaces.
                bitmap = Regex.Replace(bitmap, pattern, System.Convert.ToBoolean(mask & byteValue) ? "1" : "0");

                Run legendRow = new Run(String.Format("{0}\t{1}\r\n", bitmap, legend[bit]))
                {
                    Background = System.Convert.ToBoolean(mask & byteValue) ? Brushes.Yellow : Brushes.Transparent
                };

                formattedLegend.Inlines.Add(legendRow);
                // Prefixing a dash and dropping the last character moves the digit one column
                // right, matching the next, lower mask bit.
                bitmap = String.Format("-{0}", bitmap.Substring(0, 7));
            }

            return formattedLegend;
        }

        /// <summary>
        /// IsDocumentEnabled lets runs and hyperlinks inside the box receive mouse input, so the
        /// right-click handlers fire. With IsReadOnly on by default, table cells cannot be edited.
        /// </summary>
        private static RichTextBox wrapInRichTextBox(Run elementToWrap, Thickness borderThickness, Brush borderColor, bool isReadOnly = true, bool isDocumentEnabled = true, VerticalAlignment verticalAlignment = VerticalAlignment.Center)
        {
            RichTextBox returnRTB = new RichTextBox(new FlowDocument(new Paragraph(elementToWrap))) { IsReadOnly = isReadOnly, IsDocumentEnabled = isDocumentEnabled, BorderThickness = borderThickness, VerticalAlignment = verticalAlignment };
            return returnRTB;
        }

        /// <summary>
        /// Wraps an element in a Border with the given brush, thickness and padding; used for every
        /// TLV table cell.
        /// </summary>
        private static Border wrapInBorder(UIElement elementToWrap, Brush borderColor,  Thickness borderThickness, Thickness borderPadding)
        {
            Border returnBorder = new Border { BorderBrush = borderColor, BorderThickness = borderThickness, Padding = borderPadding };
            returnBorder.Child = elementToWrap;
            return returnBorder;
        }

        /// <summary>
        /// Builds the popup for an encrypted value. The decrypt link is added only when a KSN entry
        /// exists; otherwise the popup holds just the close button and an empty text area.
        /// </summary>
        private static Popup generateRichValuePopup(Dictionary<Enums.ENCRYPTION_SETTINGS, string> deviceEncryptionSettings)
        {
            //generate popup UI for 'tag' run element
            Popup popup = new Popup { Placement = PlacementMode.Mouse, PopupAnimation = PopupAnimation.Slide, MaxWidth = 300 };
            StackPanel popupPanel = new StackPanel { Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };

            //generate close button
            Button closePopup = new Button { HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Colors.Transparent), BorderBrush = new SolidColorBrush(Colors.Transparent), Content = "X", Padding = new Thickness(10) };
            closePopup.Click += (object sender, RoutedEventArgs e) => {
                popup.IsOpen = false;
            };

            Border border = new Border { BorderBrush = new SolidColorBrush(Colors.Beige), Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };
            TextBlock popupData = new TextBlock { Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap };
            
            //add links to popup
            if (deviceEncryptionSettings.ContainsKey(Enums.ENCRYPTION_SETTINGS.KSN))
            {
                Hyperlink hyperlink = new Hyperlink();
                hyperlink.NavigateUri = new Uri(generateDecryptionURL(deviceEncryptionSettings));
                hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                hyperlink.Inlines.Add("Decrypt this data");

                popupData.Inlines.Clear();
                popupData.Inlines.Add(hyperlink);
                popupData.Inlines.Add(new LineBreak());
            }
            
            border.Child = popupData;

            popupPanel.Children.Add(closePopup);
            popupPanel.Children.Add(border);

            popup.Child = popupPanel;

            return popup;
        }

        /// <summary>
        /// Builds the query from four settings in a fixed order: data, ksn, enc, keymode, each
        /// lowercased. A missing key makes FirstOrDefault return a default pair whose Value is
        /// null, so that segment is skipped. Example: DATA "AB12", KSN "FF00", others absent, gives
        /// the base string plus "data=ab12&amp;ksn=ff00&amp;".
        /// </summary>
        private static String generateDecryptionURL(Dictionary<Enums.ENCRYPTION_SETTINGS, string> deviceEncryptionSettings)
        {
            string URLPattern = "http://www.device-maker.example/support/downloads/general-reference/946-encryptiondecryptiontool/file?";
            string encData = deviceEncryptionSettings.FirstOrDefault(setting => setting.Key == Enums.ENCRYPTION_SETTINGS.DATA).Value?.ToLower();
            string ksnEncoded = deviceEncryptionSettings.FirstOrDefault(setting => setting.Key == Enums.ENCRYPTION_SETTINGS.KSN).Value?.ToLower();
            string encEncoded = deviceEncryptionSettings.FirstOrDefault(setting => setting.Key == Enums.ENCRYPTION_SETTINGS.ENCRYPTION_TYPE).Value?.ToLower();
            string keyModeEncoded = deviceEncryptionSettings.FirstOrDefault(setting => setting.Key == Enums.ENCRYPTION_SETTINGS.KEY_MODE).Value?.ToLower();

            string finalURL = URLPattern +
                                (encData != null ? String.Format("data={0}&", encData) : "") +
                                (ksnEncoded != null ? String.Format("ksn={0}&", ksnEncoded) : "") +
                                (encEncoded != null ? String.Format("enc={0}&", encEncoded) : "") +
                                (keyModeEncoded != null ? String.Format("keymode={0}key", keyModeEncoded) : "");

            return finalURL;
        }

        /// <summary>
        /// Builds a popup whose link opens SpecialTagsWindow on the tab for tag. The window must
        /// contain a TabItem named "tab" plus the tag and a TabControl named "tabs"; otherwise
        /// FindName returns null and the cast or the property access throws.
        /// </summary>
        private static Popup generateSpecialTagPopup(string tag)
        {
            //generate popup UI for 'tag' run element
            Popup popup = new Popup { Placement = PlacementMode.Mouse, PopupAnimation = PopupAnimation.Slide, MaxWidth = 300 };
            StackPanel popupPanel = new StackPanel { Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };

            //generate close button
            Button closePopup = new Button { HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Colors.Transparent), BorderBrush = new SolidColorBrush(Colors.Transparent), Content = "X", Padding = new Thickness(10) };
            closePopup.Click += (object sender, RoutedEventArgs e) => {
                popup.IsOpen = false;
            };

            Border border = new Border { BorderBrush = new SolidColorBrush(Colors.Beige), Background = new SolidColorBrush(Colors.LightGoldenrodYellow) };
            TextBlock popupData = new TextBlock { Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap };

            //add links to popup
            Hyperlink hyperlink = new Hyperlink();
            hyperlink.Inlines.Add("Click here");
            hyperlink.Click += (object sender, RoutedEventArgs e) => {
                // A window opened by an earlier click is closed first, so at most one window from
                // these links is open; the new window is recorded after it is shown.
                if (previousSpecialTagsWindow != null) previousSpecialTagsWindow.Close();
                SpecialTagsWindow specialTagsWindow = new SpecialTagsWindow();

                // The tab's TabIndex is used as the TabControl's SelectedIndex, so each tab's
                // TabIndex must equal its position among the tabs.
                int tagTabIndex = ((TabItem) specialTagsWindow.FindName(string.Format("tab{0}", tag))).TabIndex;
                ((TabControl)specialTagsWindow.FindName("tabs")).SelectedIndex = tagTabIndex;

                // Closing the listed popups before showing the window leaves only the window open.
                closeOpenPopups();
                specialTagsWindow.Show();

                previousSpecialTagsWindow = specialTagsWindow;
            };

            popupData.Inlines.Clear();
            popupData.Inlines.Add(hyperlink);
            popupData.Inlines.Add(" for detailed parsing of this value.");
            popupData.Inlines.Add(new LineBreak());
            border.Child = popupData;

            popupPanel.Children.Add(closePopup);
            popupPanel.Children.Add(border);

            popup.Child = popupPanel;

            return popup;
        }

        /// <summary>
        /// Popups opened by right-click handlers, shared by every renderer call because the field
        /// is static. Entries stay until closeOpenPopups runs, even if their own close button
        /// already hid them.
        /// </summary>
        private static List<Popup> openPopups = new List<Popup>();

        /// <summary>
        /// Sets IsOpen false on every listed popup, then empties the list, so the next handler
        /// starts with nothing open and registers only its own popup.
        /// </summary>
        private static void closeOpenPopups()
        {
            openPopups.ForEach(openPopup => openPopup.IsOpen = false);
            openPopups.Clear();
        }
        //these data were obtained from http://www.emvlab.org/emvtags/?number=95
        private static readonly String[] TVR_BYTE_1_LEGEND = { "Offline data authentication was not performed",
                "SDA failed",
                "ICC data missing",
                "Card appears on terminal exception file",
                "DDA failed",
                "CDA failed",
                "SDA selected",
                "RFU" };
        /// <summary>
        /// Like the other byte legends, this lists eight texts for bits from the most significant
        /// down, the order generateBitmapLegend indexes by; renderTVR puts byte 1's legend at index
        /// 0.
        /// </summary>
        private static readonly String[] TVR_BYTE_2_LEGEND = { "ICC and terminal have different application versions",
                "Expired application",
                "Application not yet effective",
                "Requested service not allowed for card product",
                "New Card",
                "RFU",
                "RFU",
                "RFU" };
        private static readonly String[] TVR_BYTE_3_LEGEND = { "Cardholder verification was not successful",
                "Unrecognised CVM",
                "PIN Try Limit exceeded",
                "PIN entry required and PIN pad not present or not working",
                "PIN entry required, PIN pad present, but PIN was not entered",
                "Online PIN entered",
                "RFU",
                "RFU"};
        private static readonly String[] TVR_BYTE_4_LEGEND = { "Transaction exceeds floor limit",
                "Lower consecutive offline limit exceeded",
                "Upper consecutive offline limit exceeded",
                "Transaction selected randomly for online processing",
                "Merchant forced transaction online",
                "RFU",
                "RFU",
                "RFU" };
        private static readonly String[] TVR_BYTE_5_LEGEND = { "Default TDOL used",
                "Issuer authentication failed",
                "Script processing failed before final GENERATE AC",
                "RFU",
                "RFU",
                "RFU",
                "RFU",
                "RFU"};

        /// <summary>
        /// The window opened by the last special-tag link click; null until the first click. It is
        /// kept so the next click can close it before opening another.
        /// </summary>
        private static SpecialTagsWindow previousSpecialTagsWindow = null;
    }
}
