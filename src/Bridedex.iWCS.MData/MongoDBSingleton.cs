/*
 * Process-wide MongoDB access, opened once from the MongoDB ConnectionString and Database settings
 * in iWCS.json. Every method resolves its collection by the given name or, when that is null, by
 * the model type's class name, so TN_I_TASK_MST documents live in a TN_I_TASK_MST collection.
 * Legacy Query and Update builder objects are converted to BSON documents and run through the
 * current driver API. Results come back as lists, a single document, counts or booleans, and
 * driver errors propagate as exceptions.
 */
using System.Collections.Generic;
using Bridedex.iWCS.Common;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Bridedex.iWCS.MData
{
    public class MongoDBSingleton
    {
        private static readonly MongoDBSingleton instance = new MongoDBSingleton();

        private readonly IMongoDatabase database;

        private MongoDBSingleton()
        {
            MongoClient client = new MongoClient((string)ConfigHelper.Settings["MongoDB"]["ConnectionString"]);
            database = client.GetDatabase((string)ConfigHelper.Settings["MongoDB"]["Database"]);
        }

        public static MongoDBSingleton Instance
        {
            get
            {
                return instance;
            }
        }

        private IMongoCollection<T> Collection<T>(string collectionName)
        {
            // Insert and FindAll always pass null, so their collection is always the type name.
            return database.GetCollection<T>(collectionName ?? typeof(T).Name);
        }

        public bool Insert<T>(T model)
        {
            Collection<T>(null).InsertOne(model);
            // This is always true; a failed insert throws instead of returning false.
            return true;
        }

        public List<T> Find<T>(IMongoQuery query, string collectionName)
        {
            return Collection<T>(collectionName).Find(query.ToBsonDocument()).ToList();
        }

        public List<T> Find<T>(IMongoQuery query, int top, string indexName, string collectionName, SortByDocument sortBy)
        {
            // The sort runs before the limit, so with top 1 and a descending sort on a field the
            // highest value comes back. A top of 0 means no limit in MongoDB.
            return Collection<T>(collectionName).Find(query.ToBsonDocument()).Sort(sortBy.ToBsonDocument()).Limit(top).ToList();
        }

        public T FindOne<T>(IMongoQuery query, string collectionName = null)
        {
            // Returns default(T), null for these model classes, when nothing matches.
            return Collection<T>(collectionName).Find(query.ToBsonDocument()).FirstOrDefault();
        }

        public List<T> FindAll<T>()
        {
            return Collection<T>(null).Find(new BsonDocument()).ToList();
        }

        public long FindCount<T>(IMongoQuery query, string collectionName)
        {
            return Collection<T>(collectionName).CountDocuments(query.ToBsonDocument());
        }

        /// <summary>
        /// The default flags update only the first matching document.
        /// </summary>
        public bool Update<T>(IMongoQuery query, UpdateBuilder update, UpdateFlags flags = UpdateFlags.None)
        {
            return Update<T>(query, update, null, flags);
        }

        public bool Update<T>(IMongoQuery query, UpdateBuilder update, string collectionName, UpdateFlags flags)
        {
            IMongoCollection<T> collection = Collection<T>(collectionName);
            // Only Multi changes the behaviour; every other flag value, Upsert included, runs
            // UpdateOne without an upsert option.
            UpdateResult result = flags == UpdateFlags.Multi
                ? collection.UpdateMany(query.ToBsonDocument(), update.ToBsonDocument())
                : collection.UpdateOne(query.ToBsonDocument(), update.ToBsonDocument());
            // The result counts matches, not changes, so setting a field to the value it already
            // has still returns true.
            return result.MatchedCount > 0;
        }

        public bool Remove<T>(IMongoQuery query, string collectionName = null, RemoveFlags flags = RemoveFlags.None)
        {
            IMongoCollection<T> collection = Collection<T>(collectionName);
            // Note the reversed default: None deletes every match, and only Single deletes one.
            DeleteResult result = flags == RemoveFlags.Single
                ? collection.DeleteOne(query.ToBsonDocument())
                : collection.DeleteMany(query.ToBsonDocument());
            // Returns false when nothing matched.
            return result.DeletedCount > 0;
        }
    }
}
