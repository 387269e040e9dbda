/*
 * Keeps tags in a process-wide static list, with a single lock object serializing every read and
 * write against it. Add-or-update matches tags by TagName, assigns new ids from a static counter,
 * links each tag to its PostTag rows in PostTagRepo's static list, and then saves the tag's
 * pending PostTag links through a PostTag repo. Queries either filter the list directly or hand it
 * to the query provider carried by a SortToken. Depending on the entry point, they return the
 * stored objects or shallow copies. InitRelationship is meant to run once the list is populated,
 * so links and the id counter match the loaded data.
 */
using System;
using System.Linq;
using System.Web.SessionState;
using System.Collections.Generic;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    public class TagRepo : TagRepoBase {
        /// <summary>
        /// Shared by every instance, so all TagRepo objects lock on the same monitor and see the
        /// same data.
        /// </summary>
        private static object SyncRoot = new Object();
        internal static List<Tag> _dataList = null;

        internal static List<Tag> DataList
        {
            // Creates the empty list on first access; InitRelationship and ResetRelationship read
            // the field directly and return early while it is still null.
            get { return (_dataList == null ? _dataList = new List<Tag>() : _dataList); }
        }

        /// <summary>
        /// Holds the next id to hand out, incremented on each insert; InitRelationship moves it
        /// past the largest loaded id.
        /// </summary>
        internal static int __maxIdId = 1;

        internal static void InitRelationship() {
            if (_dataList == null)
                return;
            // For each tag, stores a deferred filter over PostTagRepo.DataList and advances the
            // counter; for loaded ids 3 and 7, the counter ends at 8.
            foreach(var e in _dataList.Select(d => d)) {
                var postTagEnum = e.Id;
                e.PostTagEnum = PostTagRepo.DataList.Where(d => d.TagId == postTagEnum);
                e.DistinctString = null;
                if (e.Id >= __maxIdId) {
                    __maxIdId = e.Id + 1;
                }
            }
        }

        internal static void ResetRelationship() {
            if (_dataList == null)
                return;
            foreach(var d in _dataList.Select(d => d)) {
            }
        }

        #region HintSupport

        public override string NextJoin(string membname, string psetid) {
            // Returns null for every member and property set.
            return (null);
        }
        #endregion

        #region EntityCreation
        public override bool RepoDoesExist(CallContext cntx) {
            // The in-memory store always counts as existing.
            return (true);
        }

        public override TagUpdateResult RepoAddOrUpdate(CallContext cntx, Tag entity) {
            // Holds the lock for the whole save, including the nested PostTag saves below.
            lock (SyncRoot) {
                return (_repoAddOrUpdate(cntx, entity));
            }
        }

        private TagUpdateResult _repoAddOrUpdate(CallContext cntx, Tag entity) {
            var eres = new TagUpdateResult();
            eres.UpdatedItem = entity;
            entity.NormalizeValues();
            // SingleOrDefault throws InvalidOperationException if two stored tags already share
            // this TagName.
            var conflict = DataList.Where(d => d.TagName == entity.TagName).SingleOrDefault();
            if (conflict == null) {
                var oldId = entity.Id;
                // A new name always gets a fresh id, whatever id the caller set; with counter 5
                // and a persisted entity of Id 2, the Id becomes 5, the counter becomes 6, and
                // OpStatus becomes 64|1 = 65.
                entity.Id = __maxIdId++;
                if (entity.IsPersisted && oldId != entity.Id)
                    eres.OpStatus |= 64;
                DataList.Add(entity);
                eres.OpStatus |= 1;
                RDBContext.OnEntityUpdated(EntitySetType.Tag, eres.OpStatus, entity);
            } else {
                var doUpdate = false;
                if (entity.IsPersisted || cntx.OverrideExisting || !(doUpdate)) {
                    for(var i = 0; i < DataList.Count; ++i) {
                        // On the matching row, the caller's entity takes the stored tag's Id and
                        // flag 8; if the ids already agree, flag 1024 is set instead.
                        if (DataList[i].TagName == entity.TagName) {
                            if (entity.Id != conflict.Id) {
                                entity.Id = conflict.Id;
                                eres.OpStatus |= 8;
                            }
                            if (doUpdate) {
                                DataList[i] = entity;
                                conflict.PostTagEnum = null;
                                eres.OpStatus |= 2;
                                RDBContext.OnEntityUpdated(EntitySetType.Tag, eres.OpStatus, entity);
                                break;
                            } else {
                                if ((eres.OpStatus & 8) != 0) {
                                    break;
                                } else {
                                    eres.OpStatus |= 1024;
                                    break;
                                }
                            }
                        }
                    }
                } else {
                    if (cntx.IgnoreInvalideItems)
                        eres.OpStatus |= 4;
                    else
                        throw new Exception("Overwriting existing entity is not allowed");
                }
            }
            // Copies the final id into a local so the deferred PostTag filter uses this value.
            var entity_Id = entity.Id;
            entity.PostTagEnum = PostTagRepo.DataList.Where(d => d.TagId == entity_Id);
            entity.IsPersisted = true;
            entity.IsEntityChanged = false;
            entity.DistinctString = null;
            if (entity.ChangedPostTags != null) {
                // imax only advances past links the PostTag repo did not accept; accepted ones are
                // removed in place, so the same index then points at the next item.
                var imax = 0;
                var currExistItems = new List<PostTag>(entity.ChangedPostTags);
                var postTagRepo = RDBContext.CreatePostTagRepo();
                // With links a, b and c where only b conflicts: a is removed (imax stays 0), b is
                // kept (imax becomes 1), and c is removed, leaving [b].
                for(var j = 0; j < entity.ChangedPostTags.Length; ++j) {
                    var postTag = currExistItems[imax];
                    // Each link receives the tag's final id, which may be the existing tag's id
                    // taken over above.
                    postTag.TagId = entity.Id;
                    var eres1 = postTagRepo.RepoAddOrUpdate(cntx, postTag);
                    if (eres1.ConflictItem == null && eres1.UpdatedItem != null)
                        currExistItems.RemoveAt(imax);
                    else
                        ++imax;
                }
                entity.ChangedPostTags = currExistItems.ToArray();
                entity.ChangedPostTags = null;
            }
            return (eres);
        }

        #endregion

        #region EntityLookup

        public override Tag RepoLookupByKey(CallContext cntx, int _Id) {
            Tag ret;
            lock (SyncRoot) {
                // Returns a shallow copy rather than the stored object, or null when no tag has
                // the id.
                ret = DataList.Where(d => d.Id == _Id).Select(d => d.ShallowCopy(false, false)).SingleOrDefault();
            }
            return (ret);
        }

        public override Tag RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) {
            // Returns null when the key is unknown; otherwise fills depend-ons first, then
            // dependents, on the same copy.
            var ret = RepoLookupByKey(cntx, _Id);
            if (ret == null) return null;
            RepoLoadDependOnsRecurs(cntx, ret, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, ret, excludedSets, futherDrillSets);
            return (ret);
        }

        /// <summary>
        /// Exact TagName match; returns an empty list when nothing matches.
        /// </summary>
        public override List<Tag> RepoLookupByNature(CallContext cntx, string _TagName) {
            List<Tag> ret;
            lock (SyncRoot) {
                ret = DataList.Where(d => d.TagName == _TagName).Select(d => d.ShallowCopy(false, false)).ToList();
            }
            return (ret);
        }
        #endregion

        #region EntityUpdation
        #endregion

        #region EntityDeletion
        #endregion

        #region Entity Operation

        public void RepoLoadDependOnsRecurs(CallContext cntx, Tag entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) {
        }

        public override IEnumerable<PostTag> RepoQueryLowerPostTags(CallContext cntx, Tag entity, SortToken queryptr) {
            return (_QueryLowerPostTags(cntx, entity, queryptr, false));
        }

        private IEnumerable<PostTag> _QueryLowerPostTags(CallContext cntx, Tag entity, SortToken queryptr, bool shallowCopy) {
            lock (SyncRoot) {
                // Without a SortToken, returns every PostTag linked to this tag's id, copied only
                // when shallowCopy is set.
                if (queryptr == null) {
                    return (PostTagRepo.DataList.Where(d => d.TagId == entity.Id).Select(d => shallowCopy ? d.ShallowCopy(false, false) : d));
                } else {
                    var source = PostTagRepo.DataList.Where(d => d.TagId == entity.Id);
                    // The token's provider must be a PostTagRepoBase.QueryProvider; its Source is
                    // replaced with this tag's links before GenQuery builds the query.
                    var provider = queryptr.Provider as PostTagRepoBase.QueryProvider;
                    provider.Source = source;
                    source = provider.GenQuery(cntx, null, out var dolinq);
                    // dolinq false from GenQuery is reported as a syntax error.
                    if (dolinq)
                        return (source.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d));
                    else
                        throw new Exception("syntax error");
                }
            }
        }

        public override IEnumerable<PostTag> RepoQueryAllLowerPostTags(CallContext cntx, Tag entity, SortToken queryptr) {
            return (_QueryLowerPostTags(cntx, entity, queryptr, true));
        }

        public void RepoLoadDependentsRecurs(CallContext cntx, Tag entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) {
            // Skips loading links entirely when PostTag is in the excluded sets.
            if (excludedSets == null || !(excludedSets.Contains(EntitySetType.PostTag))) {
                var postTag_List = RepoQueryAllLowerPostTags(cntx, entity, null).ToArray();
                PostTagRepo postTag_Repo = new PostTagRepo();
                foreach(var postTag_Item in postTag_List) {
                    // Adds Tag to the mask for each link's depend-ons so loading does not walk
                    // back up to this tag; the link's own dependents get the caller's original
                    // mask.
                    var newMask = (excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets));
                    newMask.Add(EntitySetType.Tag);
                    postTag_Repo.RepoLoadDependOnsRecurs(cntx, postTag_Item, newMask.ToArray(), futherDrillSets);
                    postTag_Repo.RepoLoadDependentsRecurs(cntx, postTag_Item, excludedSets, futherDrillSets);
                }
                // The loaded copies are left on ChangedPostTags for the caller.
                entity.ChangedPostTags = postTag_List;
            }
        }

        public override Int64 RepoQueryItemCount(CallContext cntx, SortToken queryptr) {
            Int64 ret;
            lock (SyncRoot) {
                // Counts all tags without a token, or only those the provider's query keeps.
                var rows = DataList.Select(d => d);
                if (queryptr == null) {
                    ret = rows.Count();
                } else {
                    var provider = queryptr.Provider as TagRepoBase.QueryProvider;
                    provider.Source = rows;
                    rows = provider.GenQuery(cntx, null, out var dolinq);
                    if (dolinq)
                        ret = rows.Count();
                    else
                        throw new Exception("syntax error");
                }
            }
            return (ret);
        }

        public override IEnumerable<Tag> RepoQuery(CallContext cntx, SortToken queryptr, Int32? maxcount = null) {
            // Returns the stored Tag objects themselves, not copies.
            return (_Query(cntx, queryptr, maxcount, false));
        }

        private IEnumerable<Tag> _Query(CallContext cntx, SortToken queryptr, Int32? maxcount = null, bool shallowCopy = true) {
            lock (SyncRoot) {
                var dolinq = false;
                if (queryptr == null) {
                    IEnumerable<Tag> ret = DataList.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
                    if (maxcount.HasValue)
                        ret = ret.Take(maxcount.Value);
                    return (ret);
                } else {
                    IEnumerable<Tag> source = DataList.Select(d => d);
                    var provider = queryptr.Provider as TagRepoBase.QueryProvider;
                    provider.Source = source;
                    source = provider.GenQuery(cntx, null, out dolinq);
                    if (dolinq) {
                        if (maxcount.HasValue)
                            source = source.Take(maxcount.Value);
                        return (source.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d));
                    } else
                        throw new Exception("syntax error");
                }
            }
        }

        public override IEnumerable<Tag> RepoQueryAll(CallContext cntx, SortToken queryptr, Int32? maxcount = null) {
            // Same query as RepoQuery but every result is a shallow copy.
            return (_Query(cntx, queryptr, maxcount, true));
        }

        public override TagPageBlock RepoGetPageBlocks(CallContext cntx, Int32 pagesize, SortToken queryptr, Tag prevlast, Int32? maxblocks = null) {
            lock (SyncRoot) {
                var rows = DataList.Select(d => d);
                // Unlike the query methods, a non-null queryptr is required here; prevlast is
                // handed to GenQuery along with the rows.
                var provider = queryptr.Provider as TagRepoBase.QueryProvider;
                provider.Source = rows;
                rows = provider.GenQuery(cntx, prevlast, out var dolinq);
                if (!dolinq)
                    throw new Exception("syntax error");
                var numrows = rows.Count();
                Int32 numpages;
                Int32 lastpsize;
                bool islastblock;
                if (maxblocks != null) {
                    // With pagesize 10 and 25 rows, maxblocks 2 yields 2 full pages, not the last
                    // block; no maxblocks yields 3 pages, the last of 5 rows.
                    if (numrows > maxblocks.Value * pagesize) {
                        numpages = maxblocks.Value;
                        lastpsize = 0;
                        islastblock = false;
                    } else {
                        // pagesize must be positive; zero throws DivideByZeroException here and at
                        // the TotalPages calculation.
                        lastpsize = numrows % pagesize;
                        numpages = (lastpsize != 0 ? numrows / pagesize + 1 : numrows / pagesize);
                        islastblock = true;
                    }
                } else {
                    lastpsize = numrows % pagesize;
                    numpages = (lastpsize != 0 ? numrows / pagesize + 1 : numrows / pagesize);
                    islastblock = true;
                }
                var bRet = new TagPageBlock();
                bRet.TotalEntities = numrows;
                // TotalPages covers all matching rows, independent of maxblocks.
                bRet.TotalPages = (numrows % pagesize == 0 ? numrows / pagesize : numrows / pagesize + 1);
                if (numpages > 0) {
                    var tmpList = new List<Tag>();
                    for(var i = 0; i < numpages; ++i) {
                        // Only the final page can be short; with 25 rows and pagesize 10, page 2
                        // spans rows 20 to 24.
                        var jpsize = (i < numpages - 1 ? pagesize : (lastpsize == 0 ? pagesize : lastpsize));
                        // Single cannot fail here, because numpages > 0 means every computed
                        // boundary row exists.
                        var first = (i == 0 ? rows.Take(1).Single() : rows.Skip(i * pagesize).Take(1).Single());
                        tmpList.Add(first.ShallowCopy(false, false));
                        var last = rows.Skip(i * pagesize + jpsize - 1).Take(1).Single();
                        tmpList.Add(last.ShallowCopy(false, false));
                    }
                    var tmpPages = new List<TagPage>();
                    // tmpList holds first/last pairs, so each step of 2 builds one page.
                    for(var j = 0; j < tmpList.Count; j += 2) {
                        var page = new TagPage(0);
                        page.Index_ = j / 2;
                        page.FirstItem = tmpList[j];
                        page.LastItem = tmpList[j + 1];
                        tmpPages.Add(page);
                    }
                    bRet.IsLastBlock = islastblock;
                    if (maxblocks != null && !bRet.IsLastBlock)
                        bRet.IsLastBlock = (tmpList.Count < maxblocks.Value);
                    // Only the final page of a last block is marked IsLastPage.
                    if (bRet.IsLastBlock && tmpPages.Count > 0)
                        tmpPages[tmpPages.Count - 1].IsLastPage = true;
                    bRet.Pages = tmpPages.ToArray();
                    bRet.BlockCount = tmpPages.Count;
                } else {
                    bRet.BlockCount = 0;
                    bRet.IsLastBlock = true;
                    // With no rows, returns a single empty placeholder page and marks the block as
                    // last.
                    bRet.Pages = new TagPage[] { new TagPage(0) };
                }
                return (bRet);
            }
        }

        public override IEnumerable<Tag> RepoGetPageItems(CallContext cntx, Int32 pagesize, SortToken queryptr, Tag prevlast) {
            lock (SyncRoot) {
                var rows = DataList.Select(d => d);
                // queryptr must be non-null; the provider receives prevlast along with the rows.
                var provider = queryptr.Provider as TagRepoBase.QueryProvider;
                provider.Source = rows;
                rows = provider.GenQuery(cntx, prevlast, out var dolinq);
                if (!dolinq)
                    throw new Exception("syntax error");
                // Keeps at most pagesize rows in query order; 25 matches with pagesize 10 return
                // the first 10, as shallow copies.
                var jList = (rows.Count() > pagesize ? rows.Select(d => d).Take(pagesize).ToList() : rows.ToList());
                return (jList.Select(d => d.ShallowCopy(false, false)));
            }
        }
        #endregion
    }

}
