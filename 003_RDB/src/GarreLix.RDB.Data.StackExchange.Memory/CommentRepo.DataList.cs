/*
 * Lazily creates the in-memory comment list and, after comments are placed in it, wires or clears
 * each comment's lazy links to its post and user, keeping the shared Id counter above every stored
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    public partial class CommentRepo
    {
        internal static List<Comment> DataList
        {
            get
            {
                return _dataList ?? (_dataList = new List<Comment>());
            }
        }

        /// <summary>
        /// Each loader captures the key value at this moment, so a later change to PostId or UserId
        /// does not redirect it. Example: stored Ids 3 and 7 with the counter at 1 leave it at 8.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList == null)
                return;
            foreach (var e in _dataList.Select(d=>d))
            {
                var f_PostId = e.PostId;
                e.AutoLoadPostRef =
                    ()=>PostRepo.DataList.Where(d=>d.Id==f_PostId).SingleOrDefault();
                var f_UserId = e.UserId;
                e.AutoLoadUserRef =
                    ()=>UserRepo.DataList.Where(d=>d.Id==f_UserId).SingleOrDefault();
                e.DistinctString = null;
                if (e.Id>=__maxIdId)
                    __maxIdId = e.Id+1;
            }
        }

        internal static void ResetRelationship()
        {
            if (_dataList == null)
                return;
            foreach (var d in _dataList.Select(d=>d))
            {
                d.DistinctString = null;
                d.PostRef = null;
                d.AutoLoadPostRef = null;
                d.DistinctString = null;
                d.UserRef = null;
                d.AutoLoadUserRef = null;
            }
        }
    }
}
