// Stand-in for the update part of the legacy MongoDB C# driver builders (mongocsharpdriver, not served by NuGet):
// Update.Set and its chain, building the real "$set" update BsonDocument that MongoDB.Driver 3.x sends.
using MongoDB.Bson;

namespace MongoDB.Driver.Builders
{
    public class UpdateBuilder
    {
        private readonly BsonDocument setDocument = new BsonDocument();

        public UpdateBuilder Set(string name, BsonValue value)
        {
            setDocument.Set(name, value);
            return this;
        }

        public BsonDocument ToBsonDocument()
        {
            return new BsonDocument("$set", setDocument);
        }
    }

    public static class Update
    {
        public static UpdateBuilder Set(string name, BsonValue value)
        {
            return new UpdateBuilder().Set(name, value);
        }
    }
}
