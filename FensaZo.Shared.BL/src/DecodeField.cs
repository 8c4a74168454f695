/*
 * A JSON-mapped rule for one named field of a decode format, tied to the format by DecodeFormatId.
 * The slice and split indexes are nullable, so a missing JSON value stays null and is not read as
 * zero.
 */
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    public class DecodeField
    {
        [JsonProperty("decode_format_id")]
        public int DecodeFormatId { get; set; }

        [JsonProperty("name")]
        public string FieldName { get; set; }

        [JsonProperty("hard_coded_value")]
        public string HardcodedValue { get; set; }

        [JsonProperty("pattern")]
        public string Pattern { get; set; }

        [JsonProperty("slice_from")]
        public int? SliceFrom { get; set; }

        [JsonProperty("slice_to")]
        public int? SliceTo { get; set; }

        [JsonProperty("split_delimiter")]
        public string SplitDelimiter { get; set; }

        [JsonProperty("split_index")]
        public int? SplitIndex { get; set; }

        [JsonProperty("eval_expression")]
        public string EvalExpression { get; set; }

        [JsonProperty("eval_expression_csharp")]
        public string EvalExpressionCSharp { get; set; }
    }
}
