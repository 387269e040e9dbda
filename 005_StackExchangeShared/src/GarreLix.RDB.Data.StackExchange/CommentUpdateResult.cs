/*
 * Carries the outcome of an update of one Comment: two integer status codes, the item that was
 * written and a conflicting item, plus a printable EntityInfo. All of them except EntityInfo are
 * data members, so they travel in serialized form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange 
{
    [Serializable]
    [DataContract]
   public class CommentUpdateResult : IUpdateResult
    {
        #region IUpdateResult Members
        private int _opStatus;
        [DataMember]
        public int OpStatus
        {
            get
            {
                return _opStatus;
            }
            set
            {
                _opStatus = value;
            }
        }
        private int _relatedOpStatus;
        [DataMember]
        public int RelatedOpStatus
        {
            get
            {
                return _relatedOpStatus;
            }
            set
            {
                _relatedOpStatus = value;
            }
        }

        [DataMember]
        public Comment UpdatedItem { get; set; }


        [DataMember]
        public Comment ConflictItem { get; set; }

        /// <summary>
        /// Gives the multi-line ToString dump of UpdatedItem, or the text "NULL" when there is
        /// none.
        /// </summary>
        public string EntityInfo
        {
            get
            {
                if (UpdatedItem != null)
                {
                    return UpdatedItem.ToString();
                }
                else
                {
                    return "NULL";
                }
            }
        }

        #endregion
    }
}
