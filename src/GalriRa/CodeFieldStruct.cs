/*
 * Keeps, for one symbol, which field each Excel topic requested and how many topics share each
 * field, so a field is unsubscribed only when its last topic goes. addFields and RemoveField
 * always update both maps together. RTDServer keeps one instance per upper-cased symbol and drops
 * it when GetTopicCount reaches zero.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalriRa
{
    class CodeFieldStruct
    {

        /// <summary>
        /// Topic ID to the field that topic requested, with one entry per topic.
        /// </summary>
        Dictionary<int, string> topicIdFieldMap;
        /// <summary>
        /// Reference count per field, equal to the number of topics in topicIdFieldMap that map to
        /// that field.
        /// </summary>
        Dictionary<string, int> fieldTimesMap;


        public CodeFieldStruct()
        {
            fieldTimesMap = new Dictionary<string, int>();
            topicIdFieldMap = new Dictionary<int, string>();
        }


        /// <summary>
        /// TopicID must not already be present, because Dictionary.Add throws on a duplicate key;
        /// the field's count starts at 1 or goes up by one.
        /// </summary>
        public void addFields(int TopicID, string field)
        {
            this.topicIdFieldMap.Add(TopicID, field);
            if (!this.fieldTimesMap.ContainsKey(field))
            {
                fieldTimesMap.Add(field, 1);
            }
            else
            {
                fieldTimesMap[field]++;
            }
        }


        public string GetField(int TopicID)
        {
            if (topicIdFieldMap.ContainsKey(TopicID)) return topicIdFieldMap[TopicID];
            else return null;
        }

        /// <summary>
        /// TopicID must be present. Returns the field only when this was its last topic, else "":
        /// with topics 5 and 6 on "last", removing 5 gives "" and then removing 6 gives "last".
        /// </summary>
        public string RemoveField(int TopicID)
        {
            string field = topicIdFieldMap[TopicID];
            bool returnField = false;
            int times = fieldTimesMap[field]; 
            times--;
            fieldTimesMap[field] = times;
            if (times <= 0)
            {
                fieldTimesMap.Remove(field);
                returnField = true;
            }
            topicIdFieldMap.Remove(TopicID);
            if (returnField) return field;
            else return "";
        }

        public int GetTopicCount()
        {
            return topicIdFieldMap.Count;
        }


        public int[] GetAllTopics()
        {
            return topicIdFieldMap.Keys.ToArray();
        }

        public string[] GetAllRequestedField()
        {
            return fieldTimesMap.Keys.ToArray();
        }
    }
}
