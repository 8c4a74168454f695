using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FensaZo.Shared.Localization;
using SQLite;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    /// <summary>   Manager for decoders. </summary>
    public static class DecodeManager
    {
        #region Init
        private static bool isInit;
        /// <summary>
        /// Resolved once in the static constructor. If no IEval is registered, Eval will fail when
        /// a non-built-in expression is evaluated.
        /// </summary>
        private static readonly IEval evaluator = null;
        public static Data g { get { return Data.Instance; } }

        static DecodeManager()
        {
            evaluator = DependencyService.Get<IEval>();

            Init();
        }

        public static void Init()
        {
            if (!isInit)
            {
                isInit = true;
            }
        }

        #endregion


        #region Evaluate Expression
        private static object Eval(string expression, string value)
        {
            object result = evaluator.Eval(expression, value);
            return result;
        }

        #endregion

        #region Decoding

        /// <summary>   Decode asynchronous. </summary>
        /// <param name="barcode">  The barcode. </param>
        /// <returns>   A Task&lt;Asset&gt; </returns>
        public static Task<Assets> DecodeAsync(string barcode, CollectionType type = CollectionType.Package)
        {
            return Task.Factory.StartNew(() =>
            {
                // Runs on a worker thread. Callers must not touch UI state from the result without
                // marshalling back.
                return Decode(barcode, type);
            });
        }

        /// <summary>   Decodes. </summary>
        /// <param name="originalBarcode">  The original barcode. </param>
        /// <returns>   The Asset. </returns>
        private static Assets Decode(string originalBarcode, CollectionType type = CollectionType.Package)
        {
            Assets assets = new Assets();
            var badScanType = ScanType.GoodScan;

            // Since some integrators send invalid ASCII characters, we will first replace
            // all invalid chars with '&#', '&' being an invalid char, and '#' being a valid ASCII char
            String barcode = Util.ReplaceInvalidScanChars(originalBarcode);
            
            #region //////// Decoding logic and calls to read user data ////////

            // Assets never go through pattern decoding. They always fall back to a single decode
            // of the raw barcode.
            if (type == CollectionType.Package)     // but not Asset
            {
                // Get only the relevant decoding formats based on the length of the barcode
                int length = barcode.Length;
                // Formats are filtered by the length of the cleaned barcode, not the original,
                // because the character replacement can change the length.
                List<DecodeFormat> decodeFormats = GetValidDecodeFormats(length);

                foreach (DecodeFormat format in decodeFormats)
                {
                    // A format with no pattern matches every barcode within its length range.
                    if (format.Pattern != null)
                    {
                        bool isMatch = false;
                        try
                        {
                            isMatch = System.Text.RegularExpressions.Regex.IsMatch(barcode, format.Pattern, RegexOptions.IgnoreCase);
                        }
                        catch (System.ArgumentException bae)
                        {
                            Logger.Log("Decoder.Decode", LogSeverity.Error, $"Regular Expression Error - DecodeID {format.DecodeFormatId}", bae);
                            // continue on
                        }
                        catch (Exception e)
                        {
                            Logger.Log("Decoder.Decode", LogSeverity.Error, $"Decoding error - DecodeID {format.DecodeFormatId}, Barcode {barcode}", e);
                            // continue on
                        }
                        // A pattern that fails to compile or run counts as no match, so one broken
                        // format cannot stop the others.
                        if (!isMatch)
                        {
                            // Format does not match barcode pattern
                            continue;    
                        }
                    }

                    // The first matching bad-scan format ends the loop. Decodes already collected
                    // are kept, and then the bad-scan flag is not recorded.
                    if (format.BadScanType != ScanType.GoodScan)
                    {
                        badScanType = format.BadScanType;
                        break;  // don't waste time, we found a bad scan, set the barcode flag (below) and User Warning (see ScanHomePage.BarCode_Complete())
                    }

                    Decode decode = null;
                    try
                    {
                        decode = ProcessDecodeFields(barcode, format);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("Decoder.Decode", LogSeverity.Error, $"Decoding error - DecodeID {format.DecodeFormatId}, Barcode {barcode}", e);
                        // continue on
                    }
                    // Decodes without a tracking number are dropped.
                    if (decode != null && !string.IsNullOrEmpty(decode.TrackingNumber))
                    {
                        assets.Decodes.Add(decode);
                    }
                }
            }

            // Create default decode with the original data and verify
            // if it currently exists or not
            if (assets.Decodes.Count == 0)
            {
                if (badScanType != ScanType.GoodScan)
                {
                    // The fallback uses the original barcode, not the cleaned one, as the tracking
                    // number.
                    assets.Decodes.Add(new Decode {TrackingNumber = originalBarcode, BadScanType = badScanType});
                }
                else
                {
                    assets.Decodes.Add(new Decode {TrackingNumber = originalBarcode});
                }
            }

            if (assets.Decodes.Count > 1)
            {
                // Sort decodes by carrier name
                assets.Decodes = assets
                    .Decodes
                    .OrderBy(o => o.CarrierName)
                    .ToList();

                // The type check here is always false, because Asset scans never reach the format
                // loop.
                if (type == CollectionType.Asset && assets.Decodes.Count > 1)      // Process only the first row
                {
                    assets.Decodes.RemoveRange(1, assets.Decodes.Count - 1);
                }
            }

            foreach (var decode in assets.Decodes)
            {
                if (!string.IsNullOrEmpty(decode.CarrierName))
                {
                    // Carriers are matched by display text. If there is no match, CarrierId is
                    // left unset.
                    var carrier = g.Carriers.Find(c => c.DisplayText1 == decode.CarrierName);
                    if (carrier != null)
                        decode.CarrierId = carrier.Value;
                }
                // An asset in the current group is preferred over any other asset with the same
                // tracking number.
                Asset asset = AssetManager.GetAssetInCurrentGroup(decode.TrackingNumber, type);
                if (asset == null)
                    asset = AssetManager.GetAsset(decode.TrackingNumber, type);
                if (asset != null)
                {
                    assets.Items.Add(asset);
                }
            }

            #endregion

            return assets;
        }

        /// <summary>   Gets the decode formats within a satisfied length. </summary>
        ///
        /// <param name="length">   The length of the barcode. </param>
        ///
        /// <returns>   A list of formats. </returns>
        private static List<DecodeFormat> GetValidDecodeFormats(int length)
        {
            // Both bounds are inclusive. For example, a barcode of length 12 matches formats with
            // MinLength 10 and MaxLength 12.
            var decodeFormats = g.DecodeFormats.FindAll(o => o.MinLength <= length && o.MaxLength >= length);
            return decodeFormats;
        }

        /// <summary>   Process all decode fields for a specific format. </summary>
        ///
        /// <param name="barcode">  The barcode. </param>
        /// <param name="format">   Describes the format to use. </param>
        ///
        /// <returns>   Asset. </returns>
        private static Decode ProcessDecodeFields(string barcode, DecodeFormat format)
        {
            Decode decode = new Decode();
            foreach (var field in format.DecodeFields)
            {
                // A hardcoded value overrides all pattern, split, slice and eval steps for this
                // field.
                if (!string.IsNullOrEmpty(field.HardcodedValue))
                {
                    decode.SetProperty(field.FieldName, field.HardcodedValue);
                    continue;
                }

                // Process pattern first because we may need it be used in evaluation expression
                object value = barcode;
                // If the match fails, value stays the whole barcode and the later steps work on
                // that.
                if (field.Pattern != null)
                {
                    try
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(barcode, field.Pattern, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            value = ((string) value).Substring(match.Index, match.Length);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Log("Decoder.ProcessDecodeFields", LogSeverity.Error, $"Field Match error - FormatID {field.DecodeFormatId}, FieldName {field.FieldName}, Barcode {barcode}", e);
                        // continue on
                    }
                }

                // Perform split next because we may need that be used in evaluation expression
                if (field.SplitDelimiter != null)
                {
                    var delimiter = field.SplitDelimiter;
                    // A missing SplitIndex means the first part. An index out of range leaves
                    // value unsplit.
                    var splitIndex = field.SplitIndex ?? 0;
                    var split = Util.Split((string) value, delimiter);
                    if (splitIndex < split.Length)
                        value = split[splitIndex];
                }

                // Perform slice now
                var start = field.SliceFrom;
                var end = field.SliceTo;
                if (start != null && end != null)
                {
                    // SliceTo is an exclusive end. For example, a slice from 2 to 5 takes 3
                    // characters. Out-of-range bounds throw; Decode drops this format's decode.
                    var length = end.Value - start.Value;
                    value = ((string) value).Substring(start.Value, length);
                }
                else if (start != null)
                {
                    value = ((string) value).Substring(start.Value);
                }
                else if (end != null)
                {
                    value = ((string) value).Substring(0, end.Value);
                }

                // Process evaluation expression
                var expression = field.EvalExpressionCSharp;
                if (!string.IsNullOrEmpty(expression))
                {
                    // These exact expression strings are handled directly, without the evaluator.
                    // The match must be character for character; any other text goes to Eval.
                    if (expression.Equals("value.ToUpper()"))
                        value = ((string) value).ToUpper();
                    else if (expression.Equals("value.Split(' ')"))
                        value = ((string) value).Split(' ');
                    else if (expression.Equals("value.TrimStart('0').ToUpper()"))
                        value = ((string) value).TrimStart('0').ToUpper();
                    else if (expression.Equals("value.ToUpper().Trim(\"ABCD\".ToCharArray())"))
                        value = ((string) value).ToUpper().Trim("ABCD".ToCharArray());
                    else if (expression.Equals("value.EndsWith(\"&#30;06\") ? value.Substring(0, value.Length - 7).Split(' ') : " +
                                               "value.EndsWith(\"06\") ? value.Substring(0, value.Length - 2).Split(' ') : " +
                                               "value.Split(' ')"))
                    {
                        var v = (string) value;
                        // The longer suffix is checked first. A value that ends in the 7-character
                        // marker also ends in "06", so the order decides how much is cut off.
                        value = v.EndsWith("&#30;06") ? v.Substring(0, v.Length - 7).Split(' ')
                            : v.EndsWith("06") ? v.Substring(0, v.Length - 2).Split(' ')
                            : v.Split(' ');
                    }

                    else
                    {
                        value = Eval(expression, (string) value);
                    }
                }


                // Value can be a string, a string array or whatever Eval returns, and SetProperty
                // receives it as is.
                decode.SetProperty(field.FieldName, value);
            }

            return decode;
        }

        #endregion
    }


}
