using System.Text.RegularExpressions;

namespace SoldaNex
{
    /// <summary>
    /// Helper class for parsing chart data from execution output.
    /// </summary>
    public static class ChartParser
    {
        private const string CHART_START_MARKER = "__CHART_START__";
        private const string CHART_END_MARKER = "__CHART_END__";
        private const int MAX_CHART_SIZE_BYTES = 31457280; // 30MB (30 * 1024 * 1024)
        private const int MAX_CHARTS_PER_EXECUTION = 5;

        /// <summary>
        /// Parses chart data from execution output
        /// </summary>
        /// <param name="rawOutput">Raw execution output containing chart markers</param>
        /// <param name="charts">Output list of extracted charts</param>
        /// <returns>Cleaned output with chart markers replaced by status text</returns>
        public static string ParseCharts(string rawOutput, out List<ChartData> charts)
        {
            charts = new List<ChartData>();

            if (string.IsNullOrEmpty(rawOutput))
            {
                return rawOutput;
            }

            try
            {
                // Find all chart blocks using regex
                string pattern = Regex.Escape(CHART_START_MARKER) + @"\|([^|]+)\|([^|]+)\|" + Regex.Escape(CHART_END_MARKER);
                // Pipe-delimited fields cannot contain '|', so a filename or payload with a pipe
                // produces no match and the block is left untouched.
                MatchCollection matches = Regex.Matches(rawOutput, pattern, RegexOptions.Singleline);

                if (matches.Count == 0)
                {
                    return rawOutput; // No charts found
                }

                // Replace acts on every occurrence of the matched text, so identical chart blocks
                // are all rewritten by the first replacement.
                var cleanedOutput = new System.Text.StringBuilder(rawOutput);
                var processedCount = 0;

                foreach (Match match in matches)
                {
                    // Only successfully added charts count toward the limit of 5; invalid blocks
                    // do not use up a slot.
                    if (processedCount >= MAX_CHARTS_PER_EXECUTION)
                    {
                        // Replace remaining charts with error message
                        cleanedOutput.Replace(match.Value, $"\n[Chart {processedCount + 1} skipped - maximum of {MAX_CHARTS_PER_EXECUTION} charts exceeded]\n");
                        continue;
                    }

                    try
                    {
                        var filename = match.Groups[1].Value.Trim();
                        var base64Data = match.Groups[2].Value.Trim();

                        // Validate filename and data
                        if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(base64Data))
                        {
                            cleanedOutput.Replace(match.Value, $"\n[Chart {processedCount + 1} error: Invalid data]\n");
                            continue;
                        }

                        // Check size limit
                        var dataSizeBytes = System.Text.Encoding.UTF8.GetByteCount(base64Data);
                        // Base64 is ASCII, so the byte count equals the character count; the 30MB
                        // cap applies to the encoded text, not the decoded image.
                        if (dataSizeBytes > MAX_CHART_SIZE_BYTES)
                        {
                            // Integer division rounds sizes down, so a block just over the limit
                            // is reported as 30MB.
                            cleanedOutput.Replace(match.Value, $"\n[Chart {processedCount + 1} skipped - size {dataSizeBytes / 1024 / 1024}MB exceeds {MAX_CHART_SIZE_BYTES / 1024 / 1024}MB limit]\n");
                            continue;
                        }

                        // Validate base64 data (basic check)
                        if (!IsValidBase64(base64Data))
                        {
                            cleanedOutput.Replace(match.Value, $"\n[Chart {processedCount + 1} error: Invalid base64 encoding]\n");
                            continue;
                        }

                        // Create chart data object
                        var chart = new ChartData
                        {
                            Id = Guid.NewGuid().ToString(),
                            Filename = filename,
                            Data = base64Data,
                            SizeBytes = dataSizeBytes
                        };

                        charts.Add(chart);
                        processedCount++;

                        // Replace chart block with status message
                        cleanedOutput.Replace(match.Value, $"\n📊 Chart {processedCount} created: {filename} ({dataSizeBytes / 1024}KB)\n");
                    }
                    catch (Exception ex)
                    {
                        cleanedOutput.Replace(match.Value, $"\n[Chart {processedCount + 1} error: {ex.Message}]\n");
                    }
                }

                return cleanedOutput.ToString();
            }
            catch (Exception)
            {
                // Any failure in the pass returns the raw output unchanged, discarding partial
                // replacements; charts already added stay in the out list.
                return rawOutput; // Return original output on parsing error
            }
        }

        /// <summary>
        /// Basic validation for base64 data
        /// </summary>
        /// <param name="base64String">Base64 string to validate</param>
        /// <returns>True if appears to be valid base64</returns>
        private static bool IsValidBase64(string base64String)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64String))
                    return false;

                // Basic length check (base64 should be multiple of 4)
                if (base64String.Length % 4 != 0)
                    return false;

                // Try to decode a small portion to verify format
                var testLength = Math.Min(100, base64String.Length);
                var testData = base64String.Substring(0, testLength);
                Convert.FromBase64String(testData);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
