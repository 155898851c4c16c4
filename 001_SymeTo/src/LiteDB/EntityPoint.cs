/*
 * Defines pen points, strokes, and the collections that hold them and answer areas. Each type
 * registers its own BSON mapping with the global BsonMapper from a static constructor. Points and
 * answer areas are flattened into single arrays of fixed-width groups: three ints per point, eight
 * values per answer. Strokes stay nested documents with an id, page, boundary points and end
 * timestamp. EntityStroke also works as a single-document store in EntityStrokeData: CreateData
 * clears the collection before inserting, GetData returns the first document, and UpdateData
 * writes by id.
 */
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SymeTo.LiteDB
{
    /// <summary>
    /// One pen sample with integer coordinates and pr. EntityPointCollection stores the three
    /// fields in this order.
    /// </summary>
    public class EntityPoint
    {
        public int x;
        public int y;
        public int pr;
        public EntityPoint(int x, int y, int pr)
        {
            this.x = x;
            this.y = y;
            this.pr = pr;
        }
    }
    /// <summary>
    /// Stored as one flat array of values, not as nested documents per answer.
    /// </summary>
    public class EntityAnswerCollection : List<EntityAnswer>
    {
        public EntityAnswerCollection() { }
        public EntityAnswerCollection(IEnumerable<EntityAnswer> points) : base(points) { }
        /// <summary>
        /// Registers the mapping the first time a member of this type is used.
        /// </summary>
        static EntityAnswerCollection()
        {
            RegisterType();
        }
        public static void RegisterType()
        {
            // register Serialize and Deserialize for the answer collection class
            BsonMapper.Global.RegisterType<EntityAnswerCollection>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityAnswerCollection class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityAnswerCollection parameter)
        {
            // Writes eight values per answer in a fixed order, and Deserialize depends on that
            // exact order and width. For example, two answers give a 16-element array, with the
            // second answer starting at index 8.
            var set = new List<BsonValue>();
            foreach (var item in parameter)
            {
                set.Add(item.x);
                set.Add(item.y);
                set.Add(item.w);
                set.Add(item.h);
                set.Add(item.ans);
                set.Add(item.actionType);
                set.Add(item.actionTextProperty);
                set.Add(item.score);
            }
            return new BsonArray(set);
        }

        /// <summary>
        /// Deserialize the EntityAnswerCollection class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityAnswerCollection Deserialize(BsonValue bsonValue)
        {
            // Reads groups of eight. Integer division drops a trailing partial group, so a
            // 17-element array gives 2 answers and ignores the last value.
            int STEP = 8;
            BsonArray bsonArray = bsonValue.AsArray;
            var valuesList = new List<EntityAnswer>(bsonArray.Count / STEP);
            for (int index = 0; index < bsonArray.Count / STEP; index++)
            {
                var x = bsonArray[index * STEP].AsDouble;
                var y = bsonArray[index * STEP + 1].AsDouble;
                var w = bsonArray[index * STEP + 2].AsDouble;
                var h = bsonArray[index * STEP + 3].AsDouble;
                var ans = bsonArray[index * STEP + 4].AsString;
                // at and ap are actionType and actionTextProperty, in the order Serialize wrote
                // them.
                var at = bsonArray[index * STEP + 5].AsInt32;
                var ap = bsonArray[index * STEP + 6].AsInt32;
                var score = bsonArray[index * STEP + 7].AsInt32;
                valuesList.Add(new EntityAnswer(x, y, w, h, ans, at, ap, score));
            }
            return new EntityAnswerCollection(valuesList);
        }
    }
    /// <summary>
    /// Unlike the flattened collections, each stroke is kept as its own nested document.
    /// </summary>
    public class EntityStrokeCollection : List<EntityStroke>
    {
        public EntityStrokeCollection() { }
        public EntityStrokeCollection(IEnumerable<EntityStroke> points) : base(points) { }
        static EntityStrokeCollection()
        {
            RegisterType();
        }
        public static void RegisterType()
        {
            // register Serialize and Deserialize for the stroke collection class
            BsonMapper.Global.RegisterType<EntityStrokeCollection>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityStrokeCollection class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityStrokeCollection parameter)
        {
            // Selecting a one-item list per stroke yields one document per stroke, in list order.
            // An empty collection gives an empty array.
            return new BsonArray(parameter.SelectMany(point => new List<BsonValue>(){
                EntityStroke.Serialize(point)
            }));
        }

        /// <summary>
        /// Deserialize the EntityStrokeCollection class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityStrokeCollection Deserialize(BsonValue bsonValue)
        {
            BsonArray values = bsonValue.AsArray;
            var strokeList = new List<EntityStroke>();
            // Each element must be a stroke document in the form EntityStroke.Serialize writes.
            foreach (var strokeValue in values)
            {
                strokeList.Add(EntityStroke.Deserialize(strokeValue));
            }
            return new EntityStrokeCollection(strokeList);
        }
    }

    /// <summary>
    /// Stored as a flat run of integers, three per point.
    /// </summary>
    public class EntityPointCollection : List<EntityPoint>
    {
        public EntityPointCollection() { }
        public EntityPointCollection(IEnumerable<EntityPoint> points) : base(points) { }

        static EntityPointCollection()
        {
            RegisterType();
        }

        public static void RegisterType()
        {
            // register Serialize and Deserialize for the point collection class
            BsonMapper.Global.RegisterType<EntityPointCollection>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityPointCollection class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityPointCollection parameter)
        {
            // Flattens points into x, y, pr triples. Points (1,2,3) and (4,5,6) become
            // [1,2,3,4,5,6].
            return new BsonArray(parameter.SelectMany(point => new List<int>(){
                point.x,
                point.y,
                point.pr
            }).Select(v => new BsonValue(v)));
        }

        /// <summary>
        /// Deserialize the EntityPointCollection class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityPointCollection Deserialize(BsonValue bsonValue)
        {
            // Every element is read as a 32-bit int before the triples are rebuilt.
            List<int> values = bsonValue.AsArray.Select(value => value.AsInt32).ToList();
            var pointList = new List<EntityPoint>(values.Count / 3);
            // Rebuilds one point per triple. Leftover values are dropped, so 7 values give 2
            // points.
            for (int index = 0; index < values.Count / 3; index++)
            {
                pointList.Add(new EntityPoint(values[index * 3], values[index * 3 + 1], values[index * 3 + 2]));
            }
            return new EntityPointCollection(pointList);
        }
    }
    /// <summary>
    /// One stroke: its page, its boundary points and an end timestamp. It is stored either inside a
    /// session's stroke list or alone in EntityStrokeData.
    /// </summary>
    public class EntityStroke
    {
        /// <summary>
        /// Every stroke built through this constructor gets a fresh ObjectId.
        /// </summary>
        public EntityStroke(int page, EntityPointCollection boundary, long strokeEndTimestamp) : this(ObjectId.NewObjectId(), page, boundary, strokeEndTimestamp) { }
        private EntityStroke(ObjectId id, int page, EntityPointCollection boundary, long strokeEndTimestamp)
        {
            Id = id;
            Page = page;
            Boundary = boundary;
            StrokeEndTimestamp = strokeEndTimestamp;
        }

        public long StrokeEndTimestamp { get; }
        public int Page { get; }
        public EntityPointCollection Boundary { get; }
        /// <summary>
        /// A single shared instance with page 0, no points and timestamp 0. Every CreateDefaultData
        /// call therefore inserts the same object with the same Id, which works because CreateData
        /// clears the collection first.
        /// </summary>
        public static EntityStroke Default { get; } = new EntityStroke(0, new EntityPointCollection(), 0);

        public ObjectId Id { get; set; }

        public static string DbCollectionName { get; } = "EntityStrokeData";

        /// <summary>
        /// Create data
        /// </summary>
        /// <param name="db"></param>
        /// <param name="EntityStroke"></param>
        public static void CreateData(LiteDatabase db, EntityStroke EntityStroke)
        {
            // create collection
            var collection = db.GetCollection<EntityStroke>(DbCollectionName, BsonAutoId.ObjectId);
            // check if collection has any data
            if (collection.Count() > 0)
            {
                // Deleting first leaves exactly one stroke in the collection after each call,
                // which is the one GetData returns.
                collection.DeleteAll();
            }

            collection.Insert(EntityStroke);
        }

        /// <summary>
        /// Create default data {EntityStroke}
        /// </summary>
        /// <param name="db"></param>
        public static void CreateDefaultData(LiteDatabase db)
        {
            // create collection
            CreateData(db, Default);

        }

        /// <summary>
        /// Get data {EntityStroke}
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static EntityStroke GetData(LiteDatabase db)
        {
            // create collection
            var collection = db.GetCollection<EntityStroke>(DbCollectionName, BsonAutoId.ObjectId);

            // Returns null when the collection is empty. If there is more than one document, only
            // the first found is returned.
            var setting = collection.FindAll();
            return setting.FirstOrDefault();
        }
        public static void UpdateData(LiteDatabase db, EntityStroke EntityStroke)
        {
            var collection = db.GetCollection<EntityStroke>(DbCollectionName, BsonAutoId.ObjectId);
            // Update matches the stored document by Id and does not insert a stroke whose Id is
            // not already stored.
            collection.Update(EntityStroke);
        }

        /// <summary>
        /// Registers the mapping the first time a member of this type is used.
        /// </summary>
        static EntityStroke()
        {
            RegisterType();
        }
        public static void RegisterType()
        {
            // register custom mapping
            BsonMapper.Global.RegisterType<EntityStroke>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityStroke class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityStroke parameter)
        {
            // Keys here are Page, Boundary and ts, which use different casing from the other
            // entities. They must match what Deserialize reads.
            BsonDocument doc = new BsonDocument(new Dictionary<string, BsonValue>{
                    {"_id", parameter.Id},
                    {"Page", new BsonValue(parameter.Page)},
                    {"Boundary", EntityPointCollection.Serialize(parameter.Boundary)},
                    {"ts", new BsonValue(parameter.StrokeEndTimestamp)},

            });
            return doc;
        }

        /// <summary>
        /// Deserialize the EntityStroke class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityStroke Deserialize(BsonValue bsonValue)
        {
            ObjectId id = bsonValue["_id"].AsObjectId;
            var Page = bsonValue["Page"].AsInt32;
            var ts = bsonValue["ts"].AsInt64;
            EntityPointCollection Boundary = EntityPointCollection.Deserialize(bsonValue["Boundary"]);
            // The private constructor keeps the stored id instead of generating a new one.
            return new EntityStroke(id, Page, Boundary, ts);
        }
    }
}
