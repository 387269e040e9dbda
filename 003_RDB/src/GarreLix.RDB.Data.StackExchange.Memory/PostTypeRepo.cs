/*
 * An in-memory store of PostType records, kept in one static list that every instance shares and
 * guarded by one static lock. Writes go through RepoAddOrUpdate, which matches records by Name,
 * inserts or reconciles the Id and records the outcome as OpStatus bits. It then points the
 * entity's PostEnum at PostRepo.DataList and saves any ChangedPosts through a Post repository.
 * Reads filter the list under the lock, sometimes through a query provider taken from a SortToken,
 * and return either shallow copies or the stored objects themselves. RepoLoadEntityGraphRecurs
 * builds on these reads: it looks an item up by key, then loads its posts recursively into
 * ChangedPosts.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Web;


namespace GarreLix.RDB.Data.StackExchange.Memory { 
    public class PostTypeRepo : PostTypeRepoBase
    {
        /// <summary>
        /// One static lock shared by every instance, so calls on different PostTypeRepo objects are
        /// still serialized against each other.
        /// </summary>
        private static object SyncRoot = new Object();
         
        #region Repository

        /// <summary>
        /// Stays null until DataList is first read; InitRelationship and ResetRelationship test
        /// this field directly, so they do nothing before that first read.
        /// </summary>
        internal static List<PostType> _dataList = null;
        /// <summary>
        /// Creates the empty backing list on first access; later reads return that same list.
        /// </summary>
        internal static List<PostType> DataList
        {
            get
            {
                return _dataList ?? (_dataList = new List<PostType>());
            }
        }

        /// <summary>
        /// For each stored PostType, sets PostEnum to a deferred filter over PostRepo.DataList by
        /// PostTypeId and clears DistinctString. Because the filter is deferred, posts added later
        /// still show up when PostEnum is enumerated.
        /// </summary>
        internal static void InitRelationship()
        {


            if (_dataList==null) return;

            foreach (PostType post_type in  _dataList.Select(d => d))
            {

                // The Id is copied into a local, so the filter keeps the value read here even if
                // post_type.Id changes later.
                var post_type_Id = post_type.Id;
                post_type.PostEnum = PostRepo.DataList.Where(d => d.PostTypeId== post_type_Id);

                post_type.DistinctString = null;

            }

        }

        internal static void ResetRelationship()
        {

            if (_dataList == null) return;

            foreach (PostType post_type in _dataList.Select(d => d))
            {

            }



        }

       #endregion
        
        /// <summary>
        /// Returns null for any member name and property set id.
        /// </summary>
        public override string NextJoin(string membname, string psetid)
        {
            return null;
        }


        /// <summary>
        /// Always reports the repository as present, since its storage is this in-process list.
        /// </summary>
        public override bool RepoDoesExist(CallContext cntx)
        {
            return true;
        }


        /// <summary>
        /// Takes the shared lock and hands off to the private worker, which does no locking of its
        /// own.
        /// </summary>
        public override PostTypeUpdateResult RepoAddOrUpdate(CallContext cntx, PostType entity)
        {

            lock (SyncRoot)
            {
                
               return _repoAddOrUpdate(cntx, entity);
            }
        }

        /// <summary>
        /// not thread safe and donot lock
        /// </summary>
        private PostTypeUpdateResult _repoAddOrUpdate(CallContext cntx, PostType entity)
        {
            // UpdatedItem is the caller's own object. OpStatus is built up by OR-ing bits below: 1
            // on insert, 2 on replace, 4 when an item is skipped, 8 when the Id is reassigned and
            // 1024 when a Name match leaves everything unchanged.
            PostTypeUpdateResult addupResult = new PostTypeUpdateResult { UpdatedItem = entity };


            // Normalization runs before the Name lookup, so the match sees the normalized values.
            entity.NormalizeValues();

            

            PostType existing_post_type = null;




 
            // Name acts as the matching key. SingleOrDefault throws if two stored items share the
            // same Name.
            existing_post_type = DataList.Where(d => d.Name == entity.Name).
                      SingleOrDefault();
            

            if (existing_post_type == null)
            {
                // The Name is new but the Id is already taken. The call either throws or, when
                // IgnoreInvalideItems is set, returns with bit 4, skipping the post-processing
                // below.
                if (DataList.Any(d => d.Id == entity.Id))
                {
                    if (!cntx.IgnoreInvalideItems)
                        throw new Exception("Overwriting existing entity is not allowed");
                    addupResult.OpStatus |= 4;
                    return addupResult;
                }
                // Stores the caller's object itself, not a copy, then raises OnEntityUpdated with
                // status 1.
                DataList.Add(entity);
                addupResult.OpStatus |= 1;
                this.RDBContext.OnEntityUpdated(EntitySetType.PostType,addupResult.OpStatus, entity);                    
            }
            else //existing record found with matching keys
            {
                // doUpdate stays false here, so the next condition always holds and the loop below
                // only reconciles the Id; the stored object is not replaced.
                bool doUpdate = false;
 
                if( entity.IsPersisted || cntx.OverrideExisting || !doUpdate)
                {
                    
                    //find and update the existing element
                    for (int i = 0; i < DataList.Count; i++)
                    {
                        if (DataList[i].Name == entity.Name)
                        {
                            
                            // Example: stored Name "Question" has Id 1 and the incoming item has
                            // Name "Question" with Id 5. The incoming entity's Id becomes 1, bit 8
                            // is set and the loop stops.
                            if(entity.Id != existing_post_type.Id)  
                            {                         
                                entity.Id = existing_post_type.Id; 
                                addupResult.OpStatus |= 8;
                            }
                            if (doUpdate)
                            {
                                DataList[i] = entity;
                                
                                //NULLING RELATIONS IN ORDER TO LAZY LOAD IF NEEDED
                                existing_post_type.PostEnum = null;
                                
                                addupResult.OpStatus |= 2;
                                this.RDBContext.OnEntityUpdated(EntitySetType.PostType,addupResult.OpStatus, entity);
                            }
                            else if ((addupResult.OpStatus & 8) != 0)
                                break;
                            else
                                addupResult.OpStatus |= 1024;
                                // This break sits outside the else, so it runs after any branch
                                // above. The loop therefore stops at the first Name match, and bit
                                // 1024 is set only when the Ids already agreed.
                                break;

                        }                                
                    } //for
                 }
                 else if(cntx.IgnoreInvalideItems)
                 {
                      addupResult.OpStatus |= 4;
                 }
                 else 
                 {
                    throw new Exception("Overwriting existing entity is not allowed");
                 }
                
     
                    

            }//else

            

            //POST-PROCESSING
            

            byte entity_Id = entity.Id;
            // Runs on both the insert and the existing-record paths. It binds PostEnum using the
            // Id after any reassignment, so the Id is read only now.
            entity.PostEnum = PostRepo.DataList.Where(d => d.PostTypeId== entity_Id);



			// Marks the caller's entity as stored and unchanged, whichever path was taken.
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
 			
  
            entity.DistinctString = null;







            // Saves each child post with its PostTypeId set to this entity's Id. Saves with no
            // ConflictItem and a non-null UpdatedItem are removed from chitems; the rest are kept.
            // Example with posts a, b, c where only b conflicts: a is removed, b is kept (chindex
            // goes to 1), c is removed, leaving [b].
            if(entity.ChangedPosts != null)
            {
                int chindex = 0;
                var chitems = new List<Post>(entity.ChangedPosts);

                var chrepo = this.RDBContext.CreatePostRepo();

                // The loop runs for the original number of posts while chitems shrinks; chindex is
                // the position in that shrinking copy.
                for (int i = 0; i < entity.ChangedPosts.Length;i++ )
                {

                    var chitem = chitems[chindex];
                    chitem.PostTypeId = entity.Id;
                    var churesult = chrepo.RepoAddOrUpdate(cntx, chitem);
                    
                    if (churesult.ConflictItem == null && churesult.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }

                }//for

                
                // The leftover unsaved posts are assigned here, but the next statement clears
                // ChangedPosts, so it always ends null.
                entity.ChangedPosts = chitems.ToArray();


                



                //delete or archive after sync complete
                entity.ChangedPosts = null;

            }//if




            
            //by default return without copy or clone the results
            return addupResult;
            
        }//Method
        //------------------------------------------------------


       


        public override PostType RepoLookupByKey(CallContext cntx, byte  _Id)
        {


            // Returns a shallow copy of the item with this Id, or null if there is none. Duplicate
            // Ids make SingleOrDefault throw.
            lock (SyncRoot)
            {

                return DataList.
                        Where(d => d.Id == _Id).
                        Select(d => d.ShallowCopy(false,false)).
                        SingleOrDefault();
            }

        }//Method
        //---------------------------------------------

        public override PostType RepoLoadEntityGraphRecurs(CallContext cntx, byte  _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {

            // Works on the copy from RepoLookupByKey, so the loaded posts end up on that copy and
            // the stored item is not touched.
            PostType postType  = this.RepoLookupByKey(cntx, _Id);
            if (postType == null) return null;
            
            
            
            this.RepoLoadDependOnsRecurs(cntx, postType, excludedSets, futherDrillSets);

            
            this.RepoLoadDependentsRecurs(cntx, postType, excludedSets, futherDrillSets);
            
            


            return postType;
        }//Method

        /// <summary>
        /// Returns shallow copies of every item with this Name; the list is empty, not null, when
        /// nothing matches.
        /// </summary>
        public override List<PostType> RepoLookupByNature(CallContext cntx, string _Name)
        {


            lock (SyncRoot)
            {

                return DataList.
                        Where(d => d.Name == _Name).
                        Select(d => d).
                        Select(d => d.ShallowCopy(false,false)).
                        ToList();
            }




        }//Method
        //---------------------------------------------

        

        
        public void RepoLoadDependOnsRecurs(CallContext cntx, PostType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            
        }
        
        
        //------------------------------------
        
        
        public override IEnumerable<Post> RepoQueryLowerPosts(CallContext cntx, PostType entity, SortToken queryptr)
        {
            // Returns the stored Post objects themselves, uncopied.
            return this._QueryLowerPosts(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Selects the posts whose PostTypeId equals entity.Id. With a SortToken, its Provider must
        /// be a PostRepoBase.QueryProvider; otherwise the as cast yields null and setting Source
        /// throws. GenQuery is called with no previous item, and an invalid query raises a syntax
        /// error exception.
        /// </summary>
        private IEnumerable<Post> _QueryLowerPosts(CallContext cntx, PostType entity, SortToken queryptr, bool shallowCopy)
        {
            lock (SyncRoot)
            {

                if(queryptr==null)
                {
                    return PostRepo.DataList.Where(d => d.PostTypeId == entity.Id).Select(d =>shallowCopy? d.ShallowCopy(false,false) : d);
                }
                else
                {
                    var lst = PostRepo.DataList.Where(d => d.PostTypeId == entity.Id);
                    var provider = queryptr.Provider as PostRepoBase.QueryProvider;
                    provider.Source = lst;

                    bool syntaxvalid;
                    lst = provider.GenQuery(cntx, null as Post, out syntaxvalid);

                    if (syntaxvalid)
                    {
                        return lst.Select(d =>shallowCopy? d.ShallowCopy(false, false):d);
                    }
                    else
                    {
                        throw new Exception("syntax error");
                    }
                }
            }
        }//method


        /// <summary>
        /// Same selection as RepoQueryLowerPosts, but each post is returned as a shallow copy.
        /// </summary>
        public override IEnumerable<Post> RepoQueryAllLowerPosts(CallContext cntx, PostType entity, SortToken queryptr)
        {
            return this._QueryLowerPosts(cntx, entity, queryptr, true);
        }



        
        /// <summary>
        /// Does nothing if the Post set is excluded. Otherwise it loads each child post's body,
        /// then recurses into the post's depend-ons with PostType added to the exclusions, so that
        /// pass skips the PostType set. The post's dependents are loaded with the caller's
        /// exclusions unchanged. The loaded posts become entity.ChangedPosts, so passing this
        /// entity to RepoAddOrUpdate would save them again.
        /// </summary>
        public void RepoLoadDependentsRecurs(CallContext cntx, PostType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {

            if (excludedSets != null && excludedSets.Contains(EntitySetType.Post))
            {
                return;
            }

            var pchld = this.RepoQueryAllLowerPosts(cntx, entity, null).ToArray();
            var pchldRepo = new PostRepo();
            foreach (var ch in pchld)
            {
                // Only the first tuple element from RepoLoadEntityBody is used as the body.
                ch.Body = pchldRepo.RepoLoadEntityBody(cntx, ch.Id).Item1;
                ch.IsBodyLoaded = true;

                var excl = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                excl.Add(EntitySetType.PostType);

                pchldRepo.RepoLoadDependOnsRecurs(cntx, ch, excl.ToArray(), futherDrillSets);
                pchldRepo.RepoLoadDependentsRecurs(cntx, ch, excludedSets, futherDrillSets);
            }
            entity.ChangedPosts = pchld;

        }
        
        

        /// <summary>
        /// Counts all items when no SortToken is given; otherwise counts what the token's query
        /// provider yields, throwing on invalid syntax.
        /// </summary>
        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            lock (SyncRoot)
            {

                var lst = DataList.Select(d =>
                                  d
                          );


                if (queryptr==null)
                {
                    return lst.Count();
                }
                else
                {
                    var provider = queryptr.Provider as PostTypeRepoBase.QueryProvider;
                    provider.Source = lst;

                    bool syntaxvalid;
                    lst = provider.GenQuery(cntx, null as PostType, out syntaxvalid);

                    if (syntaxvalid)
                    {
                        return lst.Count();
                    }
                    else
                    {
                        throw new Exception("syntax error");
                    }                
                }

            }

        }//Method



        /// <summary>
        /// Returns the stored PostType objects themselves.
        /// </summary>
        public override IEnumerable<PostType> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, shallowCopy: false);
        }

        /// <summary>
        /// maxcount limits the result with Take. On the query path, Take is applied after GenQuery
        /// and before any copying. Both callers pass shallowCopy explicitly.
        /// </summary>
        private IEnumerable<PostType> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {

                if (queryptr==null)
                {
                    
                        var lst = DataList.Select(d =>shallowCopy ? d.ShallowCopy(false, false) : d
                        );

                        if (maxcount != null)
                        {
                            lst = lst.Take(maxcount.Value);
                        }

                        return lst;
                }
                else
                {
                    var lst = DataList.Select(d =>
                                  d
                          );
                    var provider = queryptr.Provider as PostTypeRepoBase.QueryProvider;
                    provider.Source = lst;

                    bool syntaxvalid;
                    lst = provider.GenQuery(cntx, null as PostType, out syntaxvalid);

                    if (syntaxvalid)
                    {
                        if (maxcount != null)
                        {
                            lst = lst.Take(maxcount.Value);
                        }
                        return lst.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
                    }
                    else
                    {
                        throw new Exception("syntax error");
                    }          
                }
                
            }

        }//Method

        /// <summary>
        /// Same as RepoQuery, except each item is a shallow copy.
        /// </summary>
        public override IEnumerable<PostType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
             return _Query(cntx, queryptr, maxcount,shallowCopy : true);
        }
        
        /// <summary>
        /// queryptr is required; there is no null check. A pagesize of zero throws on the first
        /// modulo.
        /// </summary>
        public override PostTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostType prevlast,int? maxblocks = null)
        {
           

            lock (SyncRoot)
            {

                var lst = DataList.Select(d =>
                                  d
                          );
                var provider = queryptr.Provider as PostTypeRepoBase.QueryProvider;
                provider.Source = lst;

                bool syntaxvalid;
                lst = provider.GenQuery(cntx, prevlast, out syntaxvalid);

                if (!syntaxvalid)
                    throw new Exception("syntax error");



                int count = lst.Count();
                int totalblocks;
                // Example: 23 matches with pagesize 10 and no maxblocks gives remainder 3 and 3
                // blocks. The blocks hold items 0–9, 10–19 and 20–22.
                int remainder = count % pagesize;
                bool lastblock;

                if (maxblocks != null)
                {
                    // Example: with maxblocks 2, 23 matches exceed 20, so the result holds 2 full
                    // blocks and is not the last block. TotalPages is still 3.
                    if (count > maxblocks.Value * pagesize)
                    {
                        totalblocks = maxblocks.Value;
                        remainder = 0;
                        lastblock = false;
                    }
                    else
                    {
                        remainder = count % pagesize;
                        totalblocks = remainder != 0 ? count / pagesize + 1 : count / pagesize;
                        lastblock = true;
                    }
                }
                else
                {
                    remainder = count % pagesize;
                    totalblocks = remainder != 0 ? count / pagesize + 1 : count / pagesize;
                    lastblock = true;
                }




                var result = new PostTypePageBlock();
                result.TotalEntities = count;
                // TotalPages counts every page in the result, even when maxblocks caps how many
                // pages are built.
                result.TotalPages = count % pagesize == 0 ? count / pagesize : count / pagesize + 1;


                if (totalblocks > 0)
                {
                    List<PostType> firstlasts = new List<PostType>();
                    for (int i = 0; i < totalblocks; i++)
                    {
                        // Every block except the last holds a full page; the last holds the
                        // remainder, or a full page when the remainder is 0.
                        int blocksize = i < totalblocks - 1 ? pagesize : remainder == 0 ? pagesize : remainder;
                        PostType first = i == 0 ?
                                               lst.
                                                    Take(1).
                                                    Single() :

                                                lst.
                                                Skip(i * pagesize).
                                                Take(1).
                                                Single();

                        // firstlasts stores two entries per page, the first and last items, each
                        // as a shallow copy; the loop below pairs them back up.
                        firstlasts.Add(first.ShallowCopy(false, false));


                        PostType last =
                                        lst.
                                        Skip(i * pagesize + blocksize - 1).
                                        Take(1).
                                        Single();

                        firstlasts.Add(last.ShallowCopy(false, false));

                    }//for


                    var pages = new List<PostTypePage>();
                    for (int i = 0; i < firstlasts.Count; i += 2)
                    {
                        var pg = new PostTypePage(0);
                        pg.Index_ = i / 2;
                        pg.FirstItem = firstlasts[i];
                        pg.LastItem = firstlasts[i + 1];
                        pages.Add(pg);

                    }//for

                    result.IsLastBlock = lastblock;

                    if ((maxblocks != null) && (!(result.IsLastBlock)))
                    {
                        // Compares the number of first/last entries, which is twice the page
                        // count, against maxblocks.
                        result.IsLastBlock = firstlasts.Count < maxblocks.Value;
                    }

                    if (result.IsLastBlock && pages.Count > 0)
                    {
                        pages[pages.Count - 1].IsLastPage = true;
                    }

                    result.Pages = pages.ToArray();

                    result.BlockCount = pages.Count;
                }
                else
                {
                    // With no matches, the result still carries one empty page, with BlockCount 0
                    // and IsLastBlock true.
                    result.BlockCount = 0;
                    result.IsLastBlock = true;
                    result.Pages = new PostTypePage[] { new PostTypePage(0) };
                }

                return result;
            }

        }//Method


        
        

        /// <summary>
        /// Returns up to pagesize items that the query yields after prevlast, each as a shallow
        /// copy. An invalid query throws a syntax error exception.
        /// </summary>
        public override IEnumerable<PostType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostType prevlast)
        {
            lock (SyncRoot)
            {
            	var lst = DataList.Select(d =>
            					d
           				 );
            	var provider = queryptr.Provider as PostTypeRepoBase.QueryProvider;
            	provider.Source = lst;
            
            
            	bool syntaxvalid;
            	lst = provider.GenQuery(cntx, prevlast, out syntaxvalid);
            
            	if (!(syntaxvalid))
             				throw new Exception("syntax error");
            

            
            
           		// Count() runs the query in full once before the items are taken.
           		List<PostType> items = lst.Count() > pagesize ? lst.Select(d=>d).Take(pagesize).ToList() : lst.ToList();
			
				
            	return items.Select(d => d.ShallowCopy(false,false));
            	
            }
        }
        


    }// class





}
