/*
 * Holds the settings for one publish run: credentials and API key values, a nullable map id, flags
 * for updating an existing map and uploading symbols and data, and a session value.
 */
namespace PublishToVelvoNixAddIn {
    public class Options {
        public string ApiKey { get; set; }
        public string ApiKeyId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int? MapID { get; set; }
        public bool UpdateExisting { get; set; }
        public bool UploadSymbols { get; set; }
        public bool UploadData { get; set; }
        public string Session { get; set; }
    }
}
