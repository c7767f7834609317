// Stand-in for the maker's LDOfficeCore client library: the beans the SolviVo client uses.
namespace LDOfficeCore.bean
{
    public class LDAccount
    {
        public LDAccount(string url, string apiKey, string language)
        {
            Url = url;
            ApiKey = apiKey;
            Language = language;
        }

        public string Url { get; }
        public string ApiKey { get; }
        public string Language { get; }
    }

    public class LDFolder
    {
        public long ID { get; set; }
        public string Path { get; set; }
    }

    public class LDDocument
    {
        public long ID { get; set; }
        public string FileName { get; set; }
    }
}

namespace LDOfficeCore.Document
{
    public class WSDocument
    {
        public long id;
        public long folderId;
        public string fileName;
    }
}
