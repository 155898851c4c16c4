/*
 * Stores start/end offset pairs and registers a LiteDB mapping on the global mapper that saves the
 * whole list as one flat integer array and rebuilds it pair by pair on load.
 */
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SymeTo.LiteDB
{
    public class EntitySection
    {
        public int startoffset;
        public int endoffset;

        public EntitySection(int startoffset, int endoffset)
        {
            this.startoffset = startoffset;
            this.endoffset = endoffset;
        }
    }

    public class EntitySectionCollection : List<EntitySection>
    {
        public EntitySectionCollection() { }
        public EntitySectionCollection(IEnumerable<EntitySection> points) : base(points) { }

        #region LiteDB

        /// <summary>
        /// The static constructor registers the mapping the first time the type is used, so it is
        /// in place before any section list is saved or loaded through the global mapper.
        /// </summary>
        static EntitySectionCollection() => RegisterType();

        public static void RegisterType() => BsonMapper.Global.RegisterType(Serialize, Deserialize);

        /// <summary>
        /// Flattens each section into its start then its end, so sections (10,20) and (30,40)
        /// become [10,20,30,40].
        /// </summary>
        public static BsonValue Serialize(EntitySectionCollection parameter) => new BsonArray(parameter.SelectMany(point => new[] { point.startoffset, point.endoffset }).Select(v => new BsonValue(v)));

        public static EntitySectionCollection Deserialize(BsonValue bsonValue)
        {
            // Reads the flat array two values at a time; an odd trailing value is dropped by the
            // integer division, and every element must be an Int32.
            var count = 2; // 0: start offset, 1: end offset
            var datas = bsonValue.AsArray.Select(v => v.AsInt32).ToList();
            var points = new List<EntitySection>(datas.Count / count);
            for (int i = 0; i < datas.Count / count; i++)
            {
                points.Add(new EntitySection(
                    datas[i * count + 0],
                    datas[i * count + 1]
                    ));
            }
            return new EntitySectionCollection(points);
        }

        #endregion   
    }
}
