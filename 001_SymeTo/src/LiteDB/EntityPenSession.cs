/*
 * Holds a pen session for one device, page and exam, stored in the LiteDB collection
 * entityPenSession. Answers are kept as a raw BsonArray, and the strokes as an
 * EntityStrokeCollection. The static constructor registers a custom mapping that writes the
 * Boundary property under the key strokes. The public constructor creates a new ObjectId, and
 * Deserialize goes through the private one to keep the stored id. setAnswers replaces the answers
 * with a BSON array built from a list of strings.
 */
using LiteDB;
using System.Collections.Generic;

namespace SymeTo.LiteDB
{
    public class EntityPenSession
    {
        public EntityPenSession() { }
        /// <summary>
        /// The argument order is mac, page, exam id, timestamp. This differs from
        /// EntityAnswerRecord, which takes the exam id before the page.
        /// </summary>
        public EntityPenSession(string mac, int page, string ExamID, long CreatedTs, BsonArray answers, EntityStrokeCollection boundary) : this(ObjectId.NewObjectId(), mac, page, ExamID, CreatedTs, answers, boundary) { }
        private EntityPenSession(ObjectId id, string mac, int page, string examID, long createdTs, BsonArray answers, EntityStrokeCollection boundary)
        {
            Id = id;
            Mac = mac;
            Page = page;
            ExamID = examID;
            CreatedTs = createdTs;
            Answers = answers;
            Boundary = boundary;
        }
        /// <summary>
        /// Get-only, so it is filled only by the two non-default constructors. It is persisted
        /// under the key strokes, not Boundary.
        /// </summary>
        public EntityStrokeCollection Boundary { get; }
        public ObjectId Id { get; set; }
        public int Page { get; set; }
        public string Mac { get; set; }
        public string ExamID { get; set; }
        public long CreatedTs { get; set; }
        /// <summary>
        /// Kept as a raw BsonArray so it goes into the document unchanged.
        /// </summary>
        public BsonArray Answers { get; set; }

        /// <summary>
        /// Shared by getCollection, so every caller opens the same collection name.
        /// </summary>
        public static string DbCollectionName { get; } = "entityPenSession";

        public static ILiteCollection<EntityPenSession> getCollection(LiteDatabase db)
        {
            // create collection
            var collection = db.GetCollection<EntityPenSession>(DbCollectionName, BsonAutoId.ObjectId);
            return collection;
        }

        static EntityPenSession()
        {
            RegisterType();
        }
        public static void RegisterType()
        {
            // register custom mapping
            BsonMapper.Global.RegisterType<EntityPenSession>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityPenSession class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityPenSession parameter)
        {
            // The stroke list is serialized as nested stroke documents under strokes. Deserialize
            // must read the same key.
            BsonDocument doc = new BsonDocument(new Dictionary<string, BsonValue>{
                    {"_id", parameter.Id},
                    {"mac", parameter.Mac},
                    {"page", parameter.Page},
                    {"examID", parameter.ExamID},
                    {"createdTs", parameter.CreatedTs},
                    {"answers", parameter.Answers},
                    {"strokes", EntityStrokeCollection.Serialize(parameter.Boundary)},

            });
            return doc;
        }

        /// <summary>
        /// Deserialize the EntityPenSession class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityPenSession Deserialize(BsonValue bsonValue)
        {
            ObjectId id = bsonValue["_id"].AsObjectId;
            string Mac = bsonValue["mac"].AsString;
            int Page = bsonValue["page"].AsInt32;
            string ExamID = bsonValue["examID"].AsString;
            long CreatedTs = bsonValue["createdTs"].AsInt64;
            // Read back as an array without checking the element types.
            BsonArray Answers = bsonValue["answers"].AsArray;
            EntityStrokeCollection Boundary = EntityStrokeCollection.Deserialize(bsonValue["strokes"]);
            return new EntityPenSession(id, Mac, Page, ExamID, CreatedTs, Answers, Boundary);
        }

        /// <summary>
        /// Replaces the whole array rather than appending to it. Each string becomes one BSON
        /// string value, and an empty list gives an empty array.
        /// </summary>
        public void setAnswers(List<string> list)
        {
            var bsonList = new BsonArray();
            foreach (var item in list)
            {
                bsonList.Add(new BsonValue(item));
            }
            Answers = bsonList;
        }
    }
}
