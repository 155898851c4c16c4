/*
 * LiteDB record for one device: its MAC string, a list of offset sections and an online offset.
 * Its static constructor registers hand-written Serialize and Deserialize methods on the global
 * BsonMapper, and the sections field goes through EntitySectionCollection's own serializer.
 * GetData reads the first stored record from the "devices" collection.
 */
using SymeTo.LiteDB;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace evvoria.LiteDB
{
    public class EntityDeviceInfo
    {
        #region Variables

        public ObjectId Id { get; set; }
        /// <summary>
        /// Has no setter, so only the constructors can set it; the parameterless constructor leaves
        /// it null.
        /// </summary>
        public string mac { get; }
        public EntitySectionCollection sections { get; set; }
        public int onlineOffset { get; set; }

        #endregion

        #region Default

        public static EntityDeviceInfo Default { get; } = new EntityDeviceInfo("112233445566", new EntitySectionCollection(), 0);

        #endregion

        #region Constructors

        /// <summary>
        /// Private so that Deserialize can restore a stored Id, whereas the public constructor
        /// always creates a new ObjectId.
        /// </summary>
        private EntityDeviceInfo(ObjectId id, string mac, EntitySectionCollection sections, int onlineOffset)
        {
            Id = id;
            this.mac = mac;
            this.sections = sections;
            this.onlineOffset = onlineOffset;
        }

        public EntityDeviceInfo(string mac, EntitySectionCollection sections, int onlineOffset) : this(ObjectId.NewObjectId(), mac, sections, onlineOffset) { }

        public EntityDeviceInfo() { }

        #endregion

        #region Database

        public static string DbCollectionName { get; } = "devices";

        /// <summary>
        /// FirstOrDefault returns null when the collection is empty.
        /// </summary>
        public static EntityDeviceInfo GetData(LiteDatabase db) => db.GetCollection<EntityDeviceInfo>(DbCollectionName).FindAll().FirstOrDefault();

        #endregion
        #region LiteDB

        static EntityDeviceInfo() => RegisterType();

        public static void RegisterType() => BsonMapper.Global.RegisterType(Serialize, Deserialize);

        /// <summary>
        /// The field names here must match those read in Deserialize; onlineOffset is stored as an
        /// Int32 and read back with AsInt32.
        /// </summary>
        public static BsonValue Serialize(EntityDeviceInfo parameter) => new BsonDocument(new Dictionary<string, BsonValue>() {
            { "_id", parameter.Id },
            { "mac", parameter.mac },
            { "sections", SymeTo.LiteDB.EntitySectionCollection.Serialize(parameter.sections) },
            { "onlineOffset", new BsonValue(parameter.onlineOffset) },
        });

        public static EntityDeviceInfo Deserialize(BsonValue bsonValue)
        {
            var id = bsonValue["_id"].AsObjectId;
            var mac = bsonValue["mac"].AsString;
            var sections = SymeTo.LiteDB.EntitySectionCollection.Deserialize(bsonValue["sections"]);
            var onlineOffset = bsonValue["onlineOffset"].AsInt32;
            return new EntityDeviceInfo(id, mac, sections, onlineOffset);
        }
        #endregion
    }
}
