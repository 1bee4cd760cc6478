// Stand-in for the query part of the legacy MongoDB C# driver builders (mongocsharpdriver, not served by NuGet):
// only the members that iWCS calls, each building the real filter BsonDocument that MongoDB.Driver 3.x sends.
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver
{
    public interface IMongoQuery : IConvertibleToBsonDocument
    {
    }

    public abstract class BuilderDocument : IConvertibleToBsonDocument
    {
        private readonly BsonDocument document;

        protected BuilderDocument(string name, BsonValue value)
        {
            document = new BsonDocument(name, value);
        }

        public BsonDocument ToBsonDocument()
        {
            return document;
        }
    }

    public class QueryDocument : BuilderDocument, IMongoQuery
    {
        public QueryDocument(string name, BsonValue value) : base(name, value)
        {
        }
    }

    public class SortByDocument : BuilderDocument
    {
        public SortByDocument(string name, BsonValue value) : base(name, value)
        {
        }
    }

    public enum UpdateFlags
    {
        None = 0,
        Multi = 2
    }

    public enum RemoveFlags
    {
        None = 0,
        Single = 1
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static IMongoQuery EQ(string name, BsonValue value)
        {
            return new QueryDocument(name, value);
        }

        public static IMongoQuery NE(string name, BsonValue value)
        {
            return new QueryDocument(name, new BsonDocument("$ne", value));
        }

        public static IMongoQuery And(params IMongoQuery[] queries)
        {
            // Always wraps the clauses in $and; the legacy driver merges clauses with different
            // fields into one document.
            return new QueryDocument("$and", new BsonArray(queries.Select(q => q.ToBsonDocument())));
        }
    }
}
