/*
 * Defines two JSON shapes keyed by ref_id. One carries an image string with its content type, and
 * the other pairs the same kind of id with an image path.
 */
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    public class ImageUploadItem
    {
        [JsonProperty("ref_id")]
        public int RefID { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("content_type")]
        public string ContentType { get; set; }

        public ImageUploadItem() { }
    }

    public class ImageRef
    {
        [JsonProperty("ref_id")]
        public int RefID { get; set; }

        [JsonProperty("path")]
        public string ImagePath { get; set; }

        public ImageRef() { }
    }
}
