/*
 * Holds the XML element and attribute names for command processor URL mappings and ports.
 */
namespace Brarovo.Integration
{
    public static class BaseCommandProcessorXmlConsts
    {
        public const string UrlsMapping = "urlsMapping";
        public const string Mapping = "mapping";

        public const string Url = "url";

        public const string Port = "port";
    }
}
