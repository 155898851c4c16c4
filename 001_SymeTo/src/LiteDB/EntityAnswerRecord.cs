/*
 * Defines answer areas and a per-page answer record stored in the LiteDB collection
 * entityAnswerRecord. The static constructor registers a custom Serialize/Deserialize pair with
 * the global BsonMapper. The record is written with lower-camel keys, and its answers are written
 * as one flat array through EntityAnswerCollection. The public constructor creates a new ObjectId,
 * while Deserialize uses the private constructor to keep the stored one.
 */
using LiteDB;
using System.Collections.Generic;

namespace SymeTo.LiteDB
{
    /// <summary>
    /// One answer area: position and size as doubles, the answer text, two integer codes and a
    /// score. EntityAnswerCollection stores these eight fields in exactly this order.
    /// </summary>
    public class EntityAnswer
    {
        public double x;
        public double y;
        public double w;
        public double h;
        public string ans;
        public int actionType;
        public int actionTextProperty;
        public int score;
        public EntityAnswer(double x, double y, double w, double h, string ans, int actionType, int actionTextProperty, int score)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
            this.ans = ans;
            this.actionType = actionType;
            this.actionTextProperty = actionTextProperty;
            this.score = score;
        }
    }
    public class EntityAnswerRecord
    {
        /// <summary>
        /// Answers has no setter, so a record made with this constructor keeps a null Answers.
        /// </summary>
        public EntityAnswerRecord() { }
        /// <summary>
        /// Every record built through this constructor gets a fresh ObjectId before it is stored.
        /// </summary>
        public EntityAnswerRecord(string mac, string examID, int page, long createdTs, int paperWidth, int paperHeight, EntityAnswerCollection answers) : this(ObjectId.NewObjectId(), mac, examID, page, createdTs, paperWidth, paperHeight, answers) { }
        private EntityAnswerRecord(ObjectId id, string mac, string examID, int page, long createdTs, int paperWidth, int paperHeight, EntityAnswerCollection answers)
        {
            Id = id;
            Mac = mac;
            ExamID = examID;
            Page = page;
            CreatedTs = createdTs;
            PaperWidth = paperWidth;
            PaperHeight = paperHeight;
            Answers = answers;
        }

        public ObjectId Id { get; set; }
        public string Mac { get; set; }
        public string ExamID { get; set; }
        public int Page { get; set; }
        public long CreatedTs { get; set; }
        public int PaperWidth { get; set; }
        public int PaperHeight { get; set; }
        /// <summary>
        /// Get-only, so it is set only through the constructors, including the one Deserialize
        /// calls.
        /// </summary>
        public EntityAnswerCollection Answers { get; }
        /// <summary>
        /// Returns the entityAnswerRecord collection, with ObjectId as the automatic id type for
        /// documents inserted without an id.
        /// </summary>
        public static ILiteCollection<EntityAnswerRecord> getCollection(LiteDatabase db)
        {
            // create collection
            var collection = db.GetCollection<EntityAnswerRecord>("entityAnswerRecord", BsonAutoId.ObjectId);
            return collection;
        }
        /// <summary>
        /// The mapping is registered the first time a member of this type is used, for example
        /// getCollection.
        /// </summary>
        static EntityAnswerRecord()
        {
            RegisterType();
        }
        public static void RegisterType()
        {
            // register custom mapping
            BsonMapper.Global.RegisterType<EntityAnswerRecord>(Serialize, Deserialize);
        }

        /// <summary>
        /// Serialize the EntityAnswerRecord class type to a BsonValue
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static BsonValue Serialize(EntityAnswerRecord parameter)
        {
            // These keys must match the ones Deserialize reads. Answers are flattened by
            // EntityAnswerCollection.Serialize rather than nested.
            BsonDocument doc = new BsonDocument(new Dictionary<string, BsonValue>{
                    {"_id", parameter.Id},
                    {"mac", parameter.Mac},
                    {"examID", parameter.ExamID},
                    {"page", parameter.Page},
                    {"createdTs", parameter.CreatedTs},
                    {"paperWidth", parameter.PaperWidth},
                    {"paperHeight", parameter.PaperHeight},

                    {"answers", EntityAnswerCollection.Serialize(parameter.Answers)},

            });
            return doc;
        }

        /// <summary>
        /// Deserialize the EntityAnswerRecord class type from a BsonValue
        /// </summary>
        /// <param name="bsonValue"></param>
        /// <returns></returns>
        public static EntityAnswerRecord Deserialize(BsonValue bsonValue)
        {
            // Keys and types mirror Serialize: 32-bit ints for page and paper size, and a 64-bit
            // value for createdTs.
            ObjectId Id = bsonValue["_id"].AsObjectId;
            string Mac = bsonValue["mac"].AsString;
            string ExamID = bsonValue["examID"].AsString;
            int Page = bsonValue["page"].AsInt32;
            long CreatedTs = bsonValue["createdTs"].AsInt64;
            int PaperWidth = bsonValue["paperWidth"].AsInt32;
            int PaperHeight = bsonValue["paperHeight"].AsInt32;
            EntityAnswerCollection Answers = EntityAnswerCollection.Deserialize(bsonValue["answers"]);
            // Uses the private constructor so the stored _id is kept instead of a new one being
            // generated.
            return new EntityAnswerRecord(Id, Mac, ExamID, Page, CreatedTs, PaperWidth, PaperHeight, Answers);
        }
    }
}
