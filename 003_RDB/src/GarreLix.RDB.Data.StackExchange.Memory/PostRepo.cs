/*
 * Keeps Post entities in a static in-memory list and runs the PostRepoBase operations over it:
 * saving, lookup by primary or natural key, graph loading, parent/child hierarchy building,
 * constraint queries and paging. Saving enters through RepoAddOrUpdate, which takes the shared
 * lock and hands off to a recursive worker. The worker saves changed upward references first,
 * checks foreign keys against the sibling repositories' static DataList collections, merges by
 * natural key, rewires lazy lookups and then saves attached children. Reads filter DataList or a
 * sibling list, optionally pass the result through the caller's QueryProvider, and return stored
 * instances or ShallowCopy results. InitRelationship wires lookups into the sibling lists and
 * moves the Id counter past existing Ids, so it needs those lists loaded first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GarreLix.RDB.Data.StackExchange.Memory;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
	// Derived.
	// Entity repository class that derives from PostRepoBase
	public class PostRepo : PostRepoBase 
	{
		/// <summary>
		/// One lock object is shared by every PostRepo instance, matching the static list it
		/// guards; every locked method in this class uses it.
		/// </summary>
		private static object SyncRoot = new object(); // to synchronize access to _dataList in implementation functions
		
		/// <summary>
		/// Stays null until something assigns it or reads DataList. InitRelationship and
		/// ResetRelationship treat null as nothing loaded and return at once.
		/// </summary>
		internal static List<Post> _dataList = null; // underlying static dataView 
		
		/// <summary>
		/// Creates an empty list on first read, so code that goes through this property can index,
		/// add and query without a null check.
		/// </summary>
		internal static List<Post> DataList => _dataList ?? (_dataList = new List<Post>()); // pubternal accessor to underlying list
		
		/// <summary>
		/// Next Id handed to a newly added post. It starts at 1, InitRelationship raises it past
		/// loaded Ids, and each add in the save worker increments it.
		/// </summary>
		internal static int __maxIdId = 1; // underlying auto-Id factory
		
		// initialize cross-linked object fields in memory dataview 
		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			
			// Each stored post gets deferred lookups for its four upward links (parent post, post
			// type, last editor, owner). Its five child links (comments, histories, reply posts,
			// tags, votes) become lazy Where queries that re-scan the sibling lists each time they
			// are enumerated, so they see rows added later.
			foreach(var e in _dataList.Select(d => d)) {
				var e_ParentId = e.ParentId; /// iterator copy required by anon-lamda closing 
				e.AutoLoadUpperRef = () => DataList.Where(d => (d.Id == e_ParentId)).SingleOrDefault();
				var e_PostTypeId = e.PostTypeId;
				e.AutoLoadPostTypeRef = () => PostTypeRepo.DataList.Where(d => (d.Id == e_PostTypeId)).SingleOrDefault();
				var e_LastEditorUserId = e.LastEditorUserId;
				e.AutoLoadUser_LastEditorUserId = () => UserRepo.DataList.Where(d => (d.Id == e_LastEditorUserId)).SingleOrDefault();
				var e_OwnerUserId = e.OwnerUserId;
				e.AutoLoadUser_OwnerUserId = () => UserRepo.DataList.Where(d => (d.Id == e_OwnerUserId)).SingleOrDefault();
				var e_Id = e.Id;
				e.CommentEnum = CommentRepo.DataList.Where(d => d.PostId == e_Id) ;
				e.PostHistoryEnum = PostHistoryRepo.DataList.Where(d => d.PostId == e_Id) ;
				e.PostEnum = DataList.Where(d => d.ParentId == e_Id) ;
				e.PostTagEnum = PostTagRepo.DataList.Where(d => d.PostId == e_Id) ;
				e.VoteEnum = VoteRepo.DataList.Where(d => d.PostId == e_Id) ;
				e.DistinctString = null;
				// Raises the Id counter above every Id seen. For stored Ids 3, 9 and 4 the counter
				// ends at 10, unless it was already higher, so the next added post gets 10.
				if (e.Id >= __maxIdId) __maxIdId = e.Id + 1;
			}
		}

		// reset cross-linked object fields in memory dataview 
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;

			// Clears the resolved upward references and their deferred loaders on each stored
			// post, so nothing resolved earlier is served until loaders are wired again.
			foreach(var d in _dataList.Select(d => d)) {
				d.DistinctString = null;

				d.UpperRef = null;
				d.AutoLoadUpperRef = null;
				d.DistinctString = null;

				d.PostTypeRef = null;
				d.AutoLoadPostTypeRef = null;
				d.DistinctString = null;

				d.User_LastEditorUserId = null;
				d.AutoLoadUser_LastEditorUserId = null;
				d.DistinctString = null;

				d.User_OwnerUserId = null;
				d.AutoLoadUser_OwnerUserId = null;
			}
		}


		// build next join path segment from membname and psetid
		public override string NextJoin(string membname, string psetid)
		{
			// The in-memory store has no join path to build, so null is returned for every member
			// name and set id.
			return null;
		}
		

		// return true if underlying oject set does exists
		public override bool RepoDoesExist(CallContext cntx)
		{
			// The backing list exists or is created on demand by DataList, so the set is reported
			// as present for any context.
			return true;
		}


		/// <summary>
		/// Public entry for saving one post with its attached references and children. Holding
		/// SyncRoot for the whole call keeps the natural-key check, the Id assignment and the list
		/// insert from interleaving with other saves or locked reads in this class.
		/// </summary>
		public override PostUpdateResult RepoAddOrUpdate(CallContext cntx, Post entity)
		{
			lock(SyncRoot)	{
			
				return _repoAddOrUpdate(cntx, entity);
			}
		}

		/// <summary>
		/// Remove the rounding errors in DateTime fields caused by serialization
		/// </summary>
		public static void NormalizeDateTime(Post entity)
		{
			// Passes each date through a UTC string with millisecond precision, so a value still
			// matches the stored one after serialization drops sub-millisecond ticks. For example,
			// 10:15:30.1234567 UTC becomes 10:15:30.123 UTC. A Local or Unspecified Kind is first
			// converted with ToUniversalTime, which treats Unspecified as local time.
			string _s;
			_s = entity.CreationDate.Kind == DateTimeKind.Utc
				? entity.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
				: entity.CreationDate.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
			// Appending "+00:00" makes Parse read the text as UTC. Parse returns local time for a
			// string with an offset, so ToUniversalTime turns it back into a UTC DateTime.
			// CreationDate is part of the natural key, so this has to happen before the
			// existing-item lookup.
			entity.CreationDate = DateTime.Parse(_s + "+00:00").ToUniversalTime();
			// Each nullable date is normalized only when it has a value; a null stays null.
			if(entity.ClosedDate!=null){
				_s = entity.ClosedDate.Value.Kind == DateTimeKind.Utc
					? entity.ClosedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
					: entity.ClosedDate.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
				entity.ClosedDate = DateTime.Parse(_s + "+00:00").ToUniversalTime();
			}
			if(entity.CommunityOwnedDate!=null){
				_s = entity.CommunityOwnedDate.Value.Kind == DateTimeKind.Utc
					? entity.CommunityOwnedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
					: entity.CommunityOwnedDate.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
				entity.CommunityOwnedDate = DateTime.Parse(_s + "+00:00").ToUniversalTime();
			}
			if(entity.LastActivityDate!=null){
				_s = entity.LastActivityDate.Value.Kind == DateTimeKind.Utc
					? entity.LastActivityDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
					: entity.LastActivityDate.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
				entity.LastActivityDate = DateTime.Parse(_s + "+00:00").ToUniversalTime();
			}
			if(entity.LastEditDate!=null){
				_s = entity.LastEditDate.Value.Kind == DateTimeKind.Utc
					? entity.LastEditDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
					: entity.LastEditDate.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
				entity.LastEditDate = DateTime.Parse(_s + "+00:00").ToUniversalTime();
			}
		}
		
		// backs RepoAddOrUpdate - need this to normalize multiple entry calls
		private PostUpdateResult _repoAddOrUpdate(CallContext cntx, Post entity)
		{
			// UpdatedItem points at the caller's entity. That object is changed in place (Id,
			// foreign keys, flags) and is the very instance put into DataList on add or replace.
			var r = new PostUpdateResult {UpdatedItem = entity};
			
			// Upward references are saved before this post so that their final Ids can be copied
			// into its foreign keys. A parent post is saved by recursing into this worker, still
			// under the lock already held. A reference is saved only when it is new or flagged as
			// changed.
			if(entity.UpperRef != null){
				if(entity.UpperRef.IsEntityChanged || !entity.UpperRef.IsPersisted){
					var res1 = _repoAddOrUpdate(cntx, entity.UpperRef);
					// A conflict on the parent stops this save: the post itself is reported as the
					// conflict item, and nothing of it is written.
					if(res1.ConflictItem != null) {
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.ConflictItem = entity;
						return r;
					}
					// Any of these flags on the related save means the reference was not stored as
					// given. This post is then marked Conflicted, and the related status is
					// returned in RelatedOpStatus for the caller to inspect.
					if((res1.OpStatus & UpdateOperationStatus.ConflictIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.InvalidKeyIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.Conflicted) > 0
						|| (res1.OpStatus & UpdateOperationStatus.IncompleteItem) > 0)
					{
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.RelatedOpStatus = res1.OpStatus;
						return r;
					}
					// The parent may have come back with a different Id, for example after being
					// added under the next counter value, so the foreign key follows it.
					// MergedRelated is added only when the related save reported Merged.
					if(entity.ParentId!=res1.UpdatedItem.Id){
						entity.ParentId = res1.UpdatedItem.Id;
						if((res1.OpStatus & UpdateOperationStatus.Merged) > 0)
							r.OpStatus |= UpdateOperationStatus.MergedRelated;
					}
				}
			}
			
			if(entity.PostTypeRef != null){
				if(entity.PostTypeRef.IsEntityChanged || !entity.PostTypeRef.IsPersisted){
					// Post types are saved through the repository the context creates. Unlike the
					// parent path, a null UpdatedItem also counts as a conflict here.
					var repo1 = base.RDBContext.CreatePostTypeRepo();
					var res1 = repo1.RepoAddOrUpdate(cntx, entity.PostTypeRef);
					if(res1.ConflictItem != null || res1.UpdatedItem == null) {
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.ConflictItem = entity;
						return r;
					}
					if((res1.OpStatus & UpdateOperationStatus.ConflictIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.InvalidKeyIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.Conflicted) > 0
						|| (res1.OpStatus & UpdateOperationStatus.IncompleteItem) > 0)
					{
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.RelatedOpStatus = res1.OpStatus;
						return r;
					}
					if(entity.PostTypeId!=res1.UpdatedItem.Id){
						entity.PostTypeId = res1.UpdatedItem.Id;
						if((res1.OpStatus & UpdateOperationStatus.Merged) > 0)
							r.OpStatus |= UpdateOperationStatus.MergedRelated;
					}
				}
			}
			
			// Same pattern for the last editor: save the User if it is new or changed, stop on
			// conflict, then copy its resulting Id into LastEditorUserId.
			if(entity.User_LastEditorUserId != null){
				if(entity.User_LastEditorUserId.IsEntityChanged || !entity.User_LastEditorUserId.IsPersisted){
					var repo1 = base.RDBContext.CreateUserRepo();
					var res1 = repo1.RepoAddOrUpdate(cntx, entity.User_LastEditorUserId);
					if(res1.ConflictItem != null || res1.UpdatedItem == null) {
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.ConflictItem = entity;
						return r;
					}
					if((res1.OpStatus & UpdateOperationStatus.ConflictIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.InvalidKeyIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.Conflicted) > 0
						|| (res1.OpStatus & UpdateOperationStatus.IncompleteItem) > 0)
					{
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.RelatedOpStatus = res1.OpStatus;
						return r;
					}
					if(entity.LastEditorUserId!=res1.UpdatedItem.Id){
						entity.LastEditorUserId = res1.UpdatedItem.Id;
						if((res1.OpStatus & UpdateOperationStatus.Merged) > 0)
							r.OpStatus |= UpdateOperationStatus.MergedRelated;
					}
				}
			}
			
			// Same pattern for the owner. OwnerUserId is part of the natural key, so it must hold
			// the final user Id before the existing-item lookup below.
			if(entity.User_OwnerUserId != null){
				if(entity.User_OwnerUserId.IsEntityChanged || !entity.User_OwnerUserId.IsPersisted){
					var repo1 = base.RDBContext.CreateUserRepo();
					var res1 = repo1.RepoAddOrUpdate(cntx, entity.User_OwnerUserId);
					if(res1.ConflictItem != null || res1.UpdatedItem == null) {
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.ConflictItem = entity;
						return r;
					}
					if((res1.OpStatus & UpdateOperationStatus.ConflictIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.InvalidKeyIgnored) > 0
						|| (res1.OpStatus & UpdateOperationStatus.Conflicted) > 0
						|| (res1.OpStatus & UpdateOperationStatus.IncompleteItem) > 0)
					{
						r.OpStatus |= UpdateOperationStatus.Conflicted;
						r.RelatedOpStatus = res1.OpStatus;
						return r;
					}
					if(entity.OwnerUserId!=res1.UpdatedItem.Id){
						entity.OwnerUserId = res1.UpdatedItem.Id;
						if((res1.OpStatus & UpdateOperationStatus.Merged) > 0)
							r.OpStatus |= UpdateOperationStatus.MergedRelated;
					}
				}
			}
			
			// foreign key test 
			if(entity.ParentId.HasValue && DataList.Where(d => d.Id == entity.ParentId).SingleOrDefault() == null) {
				// Nullable foreign keys are checked only when set. With IgnoreInvalideItems the
				// post is skipped and flagged InvalidKeyIgnored; otherwise the save throws.
				// Nothing of this post has been written at that point, though upward references
				// saved above remain in their lists.
				if(cntx.IgnoreInvalideItems) {
					r.OpStatus |= UpdateOperationStatus.InvalidKeyIgnored;
					return r;
				}
				throw new Exception("Foreign key invalid!");
			}
			
			// foreign key test 
			if(PostTypeRepo.DataList.Where(d => d.Id == entity.PostTypeId).SingleOrDefault() == null) {
				if(cntx.IgnoreInvalideItems) {
					r.OpStatus |= UpdateOperationStatus.InvalidKeyIgnored;
					return r;
				}
				throw new Exception("Foreign key invalid!");
			}
			
			// foreign key test 
			if(entity.LastEditorUserId.HasValue && UserRepo.DataList.Where(d => d.Id == entity.LastEditorUserId).SingleOrDefault() == null) {
				if(cntx.IgnoreInvalideItems) {
					r.OpStatus |= UpdateOperationStatus.InvalidKeyIgnored;
					return r;
				}
				throw new Exception("Foreign key invalid!");
			}
			
			// foreign key test 
			if(entity.OwnerUserId.HasValue && UserRepo.DataList.Where(d => d.Id == entity.OwnerUserId).SingleOrDefault() == null) {
				if(cntx.IgnoreInvalideItems) {
					r.OpStatus |= UpdateOperationStatus.InvalidKeyIgnored;
					return r;
				}
				throw new Exception("Foreign key invalid!");
			}
			
			// Normalize some wicked DateTime fields
			NormalizeDateTime(entity);
			
			// Normalize some wicked string values to avoid db queries break
			entity.NormalizeValues();

			// find existing item based on natural key
			var ent = DataList.Where(d => d.PostTypeId == entity.PostTypeId && d.OwnerUserId == entity.OwnerUserId && d.Title == entity.Title && d.CreationDate == entity.CreationDate).SingleOrDefault();
			// The natural key is PostTypeId, OwnerUserId, Title and CreationDate, compared after
			// normalization. No match means a new post. Two stored posts with the same key make
			// SingleOrDefault throw.
			if(ent == null) {
				// The incoming Id is replaced by the counter on every add. A persisted post with
				// Id 5, saved while the counter is 12, is stored as 12 and flagged Merged. A post
				// not yet persisted takes the new Id without Merged.
				var _idOld = entity.Id;
				entity.Id = __maxIdId++;
				if(entity.IsPersisted && _idOld!=entity.Id)
					r.OpStatus |= UpdateOperationStatus.Merged;
				DataList.Add(entity);
				r.OpStatus |= UpdateOperationStatus.Added;
				// Context listeners are told about the add, along with the status flags gathered
				// so far.
				base.RDBContext.OnEntityUpdated(EntitySetType.Post, r.OpStatus, entity);
			} else {
				var _isAcceptedAnswerIdModified = entity.IsAcceptedAnswerIdModified;
				// Updating a match is allowed when the incoming post is already persisted, when
				// the context allows overriding, or when its IsAcceptedAnswerIdModified flag is
				// clear. Otherwise it is a conflict, either flagged ConflictIgnored or thrown,
				// depending on IgnoreInvalideItems.
				if(entity.IsPersisted || cntx.OverrideExisting || !_isAcceptedAnswerIdModified) {
					// update existing item 
					for(var _i = 0; _i<DataList.Count; _i++) { 
						// update existing item by backing list lookup
						if(DataList[_i].PostTypeId == entity.PostTypeId && DataList[_i].OwnerUserId == entity.OwnerUserId && DataList[_i].Title == entity.Title && DataList[_i].CreationDate == entity.CreationDate) {
							// The incoming post takes the stored Id, so the caller ends up holding
							// the key already in the list even if it sent a different one.
							if(entity.Id != ent.Id) {
								entity.Id = ent.Id;
								r.OpStatus |= UpdateOperationStatus.PrimaryKeyNormalized;
							}
							// Only a post whose IsAcceptedAnswerIdModified flag is set replaces
							// the stored one. Otherwise the call reports Ignored, or just
							// PrimaryKeyNormalized if its Id was corrected above.
							if(_isAcceptedAnswerIdModified) {
								// Body is loaded separately from the other fields, so an incoming
								// post that never loaded it keeps the stored text instead of
								// losing it.
								if(!entity.IsBodyLoaded) {
									entity.Body = ent.Body;
								}
								DataList[_i] = entity;
								// Reset transient autoload properties
								ent.AutoLoadUpperRef=null;
								// The replaced instance has left DataList. Its loaders and child
								// queries are cleared, so anything still holding it no longer
								// reaches into the live lists through it.
								ent.AutoLoadPostTypeRef=null;
								ent.AutoLoadUser_LastEditorUserId=null;
								ent.AutoLoadUser_OwnerUserId=null;
								ent.CommentEnum=null;
								ent.PostHistoryEnum=null;
								ent.PostEnum=null;
								ent.PostTagEnum=null;
								ent.VoteEnum=null;
								r.OpStatus |= UpdateOperationStatus.Updated;
								base.RDBContext.OnEntityUpdated(EntitySetType.Post, r.OpStatus, entity);
							} else {
								if((r.OpStatus & UpdateOperationStatus.PrimaryKeyNormalized) == 0)
									r.OpStatus |= UpdateOperationStatus.Ignored;
							}
							break;
						}
					}
				} else if(cntx.IgnoreInvalideItems) {
					r.OpStatus |= UpdateOperationStatus.ConflictIgnored;
				} else throw new Exception("Overwriting existing entity is not allowed");
			}
			
			// normalize upward cross-links in the attached item after refresh
			
			var _ParentId = entity.ParentId;
			// Rewires the deferred lookups on the saved post from its final key values, as
			// InitRelationship does for loaded data. Marking it persisted and unchanged means a
			// later save of the same object passes the update test above and is skipped as a
			// reference unless changed again.
			entity.AutoLoadUpperRef = () => DataList.Where(d => d.Id == _ParentId).SingleOrDefault();
			var _PostTypeId = entity.PostTypeId;
			entity.AutoLoadPostTypeRef = () => PostTypeRepo.DataList.Where(d => d.Id == _PostTypeId).SingleOrDefault();
			var _LastEditorUserId = entity.LastEditorUserId;
			entity.AutoLoadUser_LastEditorUserId = () => UserRepo.DataList.Where(d => d.Id == _LastEditorUserId).SingleOrDefault();
			var _OwnerUserId = entity.OwnerUserId;
			entity.AutoLoadUser_OwnerUserId = () => UserRepo.DataList.Where(d => d.Id == _OwnerUserId).SingleOrDefault();
			var _Id = entity.Id;
			entity.CommentEnum = CommentRepo.DataList.Where(d => d.PostId == _Id) ;
			entity.PostHistoryEnum = PostHistoryRepo.DataList.Where(d => d.PostId == _Id) ;
			entity.PostEnum = DataList.Where(d => d.ParentId == _Id) ;
			entity.PostTagEnum = PostTagRepo.DataList.Where(d => d.PostId == _Id) ;
			entity.VoteEnum = VoteRepo.DataList.Where(d => d.PostId == _Id) ;
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			// Clearing the flag makes a repeated save of the same unchanged object report Ignored
			// instead of replacing the stored post again.
			entity.IsAcceptedAnswerIdModified = false;
			
			
			// process child links
#region ChangedComments 
			if(entity.ChangedComments != null) {
				// Each child gets this post's final Id as its foreign key and is saved by its own
				// repository. _i indexes the shrinking working list, while _j counts the original
				// length. With three comments where only the second fails: _i 0 succeeds and is
				// removed; _i 0 (the second) fails and _i becomes 1; _i 1 (the third) succeeds and
				// is removed. The failed comment is left.
				var _i = 0;
				var _l_ChangedComments = new List<Comment>(entity.ChangedComments);
				var repo1 = base.RDBContext.CreateCommentRepo();
				for(var _j=0; _j<entity.ChangedComments.Length; _j++) {
					var _entity = _l_ChangedComments[_i];
					_entity.PostId = entity.Id;
					var res1 = repo1.RepoAddOrUpdate(cntx, _entity);
					if(res1.ConflictItem == null && res1.UpdatedItem != null)
						_l_ChangedComments.RemoveAt(_i);
					else
						_i++;
				}
				entity.ChangedComments = _l_ChangedComments.ToArray();
				entity.ChangedComments = null;
			}
#endregion

#region ChangedPostHistorys 
			if(entity.ChangedPostHistorys != null) {
				var _i = 0;
				var _l_ChangedPostHistorys = new List<PostHistory>(entity.ChangedPostHistorys);
				var repo1 = base.RDBContext.CreatePostHistoryRepo();
				for(var _j=0; _j<entity.ChangedPostHistorys.Length; _j++) {
					var _entity = _l_ChangedPostHistorys[_i];
					_entity.PostId = entity.Id;
					var res1 = repo1.RepoAddOrUpdate(cntx, _entity);
					if(res1.ConflictItem == null && res1.UpdatedItem != null)
						_l_ChangedPostHistorys.RemoveAt(_i);
					else
						_i++;
				}
				entity.ChangedPostHistorys = _l_ChangedPostHistorys.ToArray();
				entity.ChangedPostHistorys = null;
			}
#endregion

#region ChangedPosts 
			if(entity.ChangedPosts != null) {
				var _i = 0;
				// Reply posts recurse into this same worker with ParentId set first. Since this
				// post is already in DataList, each reply's foreign-key check finds its parent.
				var _l_ChangedPosts = new List<Post>(entity.ChangedPosts);
				for(var _j=0; _j<entity.ChangedPosts.Length; _j++) {
					var _entity = _l_ChangedPosts[_i];
					_entity.ParentId = entity.Id;
					var res1 = _repoAddOrUpdate(cntx, _entity);
					if(res1.ConflictItem == null && res1.UpdatedItem != null)
						_l_ChangedPosts.RemoveAt(_i);
					else
						_i++;
				}
				entity.ChangedPosts = _l_ChangedPosts.ToArray();
				entity.ChangedPosts = null;
			}
#endregion

#region ChangedPostTags 
			if(entity.ChangedPostTags != null) {
				var _i = 0;
				var _l_ChangedPostTags = new List<PostTag>(entity.ChangedPostTags);
				var repo1 = base.RDBContext.CreatePostTagRepo();
				for(var _j=0; _j<entity.ChangedPostTags.Length; _j++) {
					var _entity = _l_ChangedPostTags[_i];
					_entity.PostId = entity.Id;
					var res1 = repo1.RepoAddOrUpdate(cntx, _entity);
					if(res1.ConflictItem == null && res1.UpdatedItem != null)
						_l_ChangedPostTags.RemoveAt(_i);
					else
						_i++;
				}
				entity.ChangedPostTags = _l_ChangedPostTags.ToArray();
				entity.ChangedPostTags = null;
			}
#endregion

#region ChangedVotes 
			if(entity.ChangedVotes != null) {
				var _i = 0;
				var _l_ChangedVotes = new List<Vote>(entity.ChangedVotes);
				var repo1 = base.RDBContext.CreateVoteRepo();
				for(var _j=0; _j<entity.ChangedVotes.Length; _j++) {
					var _entity = _l_ChangedVotes[_i];
					_entity.PostId = entity.Id;
					var res1 = repo1.RepoAddOrUpdate(cntx, _entity);
					if(res1.ConflictItem == null && res1.UpdatedItem != null)
						_l_ChangedVotes.RemoveAt(_i);
					else
						_i++;
				}
				entity.ChangedVotes = _l_ChangedVotes.ToArray();
				entity.ChangedVotes = null;
			}
#endregion
			return r;
		}

		// fetch existing entity from DataList by primary key value
		public override Post RepoLookupByKey(CallContext cntx, int _Id)
		{
			// Returns the result of ShallowCopy(false, false) on the stored post, not the stored
			// instance itself. An unknown Id gives null, and two stored posts with the same Id
			// make SingleOrDefault throw.
			lock(SyncRoot)	{
			
				return DataList.Where(d => d.Id == _Id).
					Select(d => d.ShallowCopy(false, false)).
					SingleOrDefault();
			}
		}

		// equivalent to call LookupByKey() --> LoadEntityBody() --> LoadDependOnsRecurs() --> LoadDependentRecurs() in succession
		public override Post RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// An unknown Id returns null before any further loading. Otherwise Body is read by a
			// second key lookup and marked loaded, then the upward links, then the dependents.
			var _entity = RepoLookupByKey(cntx, _Id);
			if(_entity == null) return null;
			_entity.Body = RepoLoadEntityBody(cntx, _Id).Item1;
			_entity.IsBodyLoaded = true;
			RepoLoadDependOnsRecurs(cntx, _entity, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, _entity, excludedSets, futherDrillSets);
			return _entity;
		}

		// fetch existing entity from DataList by natural key
		public override List<Post> RepoLookupByNature(CallContext cntx, byte _PostTypeId, int? _OwnerUserId, string _Title, DateTime _CreationDate)
		{
			lock(SyncRoot)	{
			
				// Returns a list, possibly empty. CreationDate is not normalized here, so a value
				// with sub-millisecond ticks will not equal a stored date, since the save worker
				// normalized those.
				return DataList.Where(d => d.PostTypeId == _PostTypeId && d.OwnerUserId == _OwnerUserId && d.Title == _Title && d.CreationDate == _CreationDate).
					Select(d => d.ShallowCopy(false, false)).
					ToList();
			}
		}
			

		// fetch the Body property by primary key
		public override System.Tuple<string, bool> RepoLoadEntityBody(CallContext cntx, int _Id)
		{
			lock(SyncRoot)	{
			
				// The Boolean tells whether the Id exists, which separates a missing post from one
				// whose Body is null.
				var _entity = DataList.Where(d => d.Id == _Id).SingleOrDefault();
				return _entity==null?new System.Tuple<string, bool>(null,false):new System.Tuple<string, bool>(_entity.Body,true);
			}
		}

		// Load upward link UpperRef from parent parameter instance
		public override Post LoadUpperUpperRef(CallContext cntx, Post entity)
		{
			lock(SyncRoot)	{
			
				// Upward lookups return ShallowCopy results of the referenced item. A null foreign
				// key or a key not in the list gives null.
				return DataList.Where(d => d.Id == entity.ParentId).
					Select(d => d.ShallowCopy(false, false)).
					SingleOrDefault();
			}
		}
		
		// Load upward link PostTypeRef from parent parameter instance
		public override PostType LoadUpperPostTypeRef(CallContext cntx, Post entity)
		{
			lock(SyncRoot)	{
			
				return PostTypeRepo.DataList.Where(d => d.Id == entity.PostTypeId).
					Select(d => d.ShallowCopy(false, false)).
					SingleOrDefault();
			}
		}
		
		// Load upward link User_LastEditorUserId from parent parameter instance
		public override User LoadUpperUser_LastEditorUserId(CallContext cntx, Post entity)
		{
			lock(SyncRoot)	{
			
				return UserRepo.DataList.Where(d => d.Id == entity.LastEditorUserId).
					Select(d => d.ShallowCopy(false, false)).
					SingleOrDefault();
			}
		}
		
		// Load upward link User_OwnerUserId from parent parameter instance
		public override User LoadUpperUser_OwnerUserId(CallContext cntx, Post entity)
		{
			lock(SyncRoot)	{
			
				return UserRepo.DataList.Where(d => d.Id == entity.OwnerUserId).
					Select(d => d.ShallowCopy(false, false)).
					SingleOrDefault();
			}
		}
		

		public void RepoLoadDependOnsRecurs(CallContext cntx, Post entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// Upward pass. Each link type is skipped when its set appears in excludedSets. A
			// missing reference is loaded through the LoadUpper methods, its deferred large text
			// (Body or AboutMe) is filled, and it is recursed into, so parent posts are followed
			// to the root. A futherDrillSets entry for that set type also loads the referenced
			// item's dependents, with Post and the entry's RelatedSets added to the exclusions.
			// Two entries for one set type make SingleOrDefault throw.
			if(entity == null) return;
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.Post)){
				// process upward references 

				var repo1 = new PostRepo();
				// A reference already set on the entity is kept rather than reloaded; only its
				// Body is filled if still missing.
				if(entity.ParentId != null && entity.UpperRef == null)
					entity.UpperRef = LoadUpperUpperRef(cntx, entity);
				if(entity.UpperRef!=null){
					
					if(!entity.UpperRef.IsBodyLoaded){
						entity.UpperRef.Body = repo1.RepoLoadEntityBody(cntx, entity.UpperRef.Id).Item1;
						entity.UpperRef.IsBodyLoaded = true;
					}
					repo1.RepoLoadDependOnsRecurs(cntx, entity.UpperRef, excludedSets, futherDrillSets);
					
					if (futherDrillSets != null) {
						var _rel = futherDrillSets.Where(d => d.SetType == EntitySetType.Post).SingleOrDefault();
						if(_rel != null) {
							// A new list is built so the caller's excludedSets array is left
							// unchanged; a null array counts as empty.
							var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
							_excludedSets.Add(EntitySetType.Post);
							if(_rel.RelatedSets != null && _rel.RelatedSets.Length > 0)
								_excludedSets.AddRange(_rel.RelatedSets);
							repo1.RepoLoadDependentsRecurs(cntx, entity.UpperRef, _excludedSets.ToArray(), futherDrillSets);
						}
					}
				}
				
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.PostType)){
				// process upward references 

				var repo1 = new PostTypeRepo();
				// PostTypeId is required, so the post type is looked up whenever the reference is
				// empty, with no null-key test.
				if(entity.PostTypeRef == null)
					entity.PostTypeRef = LoadUpperPostTypeRef(cntx, entity);
				repo1.RepoLoadDependOnsRecurs(cntx, entity.PostTypeRef, excludedSets, futherDrillSets);
					
				if (futherDrillSets != null) {
					var _rel = futherDrillSets.Where(d => d.SetType == EntitySetType.PostType).SingleOrDefault();
					if(_rel != null) {
						var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
						_excludedSets.Add(EntitySetType.Post);
						if(_rel.RelatedSets != null && _rel.RelatedSets.Length > 0)
							_excludedSets.AddRange(_rel.RelatedSets);
						repo1.RepoLoadDependentsRecurs(cntx, entity.PostTypeRef, _excludedSets.ToArray(), futherDrillSets);
					}
				}
				
			}
			// Both user links are controlled by the one User exclusion, so excluding User skips
			// the last editor and the owner alike.
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.User)){
				// process upward references 

				var repo1 = new UserRepo();
				if(entity.LastEditorUserId != null && entity.User_LastEditorUserId == null)
					entity.User_LastEditorUserId = LoadUpperUser_LastEditorUserId(cntx, entity);
				if(entity.User_LastEditorUserId!=null){
					
					if(!entity.User_LastEditorUserId.IsAboutMeLoaded){
						entity.User_LastEditorUserId.AboutMe = repo1.RepoLoadEntityAboutMe(cntx, entity.User_LastEditorUserId.Id).Item1;
						entity.User_LastEditorUserId.IsAboutMeLoaded = true;
					}
					repo1.RepoLoadDependOnsRecurs(cntx, entity.User_LastEditorUserId, excludedSets, futherDrillSets);
					
					if (futherDrillSets != null) {
						var _rel = futherDrillSets.Where(d => d.SetType == EntitySetType.User).SingleOrDefault();
						if(_rel != null) {
							var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
							_excludedSets.Add(EntitySetType.Post);
							if(_rel.RelatedSets != null && _rel.RelatedSets.Length > 0)
								_excludedSets.AddRange(_rel.RelatedSets);
							repo1.RepoLoadDependentsRecurs(cntx, entity.User_LastEditorUserId, _excludedSets.ToArray(), futherDrillSets);
						}
					}
				}
				
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.User)){
				// process upward references 

				var repo1 = new UserRepo();
				if(entity.OwnerUserId != null && entity.User_OwnerUserId == null)
					entity.User_OwnerUserId = LoadUpperUser_OwnerUserId(cntx, entity);
				if(entity.User_OwnerUserId!=null){
					
					if(!entity.User_OwnerUserId.IsAboutMeLoaded){
						entity.User_OwnerUserId.AboutMe = repo1.RepoLoadEntityAboutMe(cntx, entity.User_OwnerUserId.Id).Item1;
						entity.User_OwnerUserId.IsAboutMeLoaded = true;
					}
					repo1.RepoLoadDependOnsRecurs(cntx, entity.User_OwnerUserId, excludedSets, futherDrillSets);
					
					if (futherDrillSets != null) {
						var _rel = futherDrillSets.Where(d => d.SetType == EntitySetType.User).SingleOrDefault();
						if(_rel != null) {
							var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
							_excludedSets.Add(EntitySetType.Post);
							if(_rel.RelatedSets != null && _rel.RelatedSets.Length > 0)
								_excludedSets.AddRange(_rel.RelatedSets);
							repo1.RepoLoadDependentsRecurs(cntx, entity.User_OwnerUserId, _excludedSets.ToArray(), futherDrillSets);
						}
					}
				}
				
			}
			
		}

		// Query filter for dependent Comment
		public override IEnumerable<Comment> RepoQueryLowerComments(CallContext cntx, Post entity, SortToken queryptr)
		{
			// The plain variant passes shallowCopy false and yields the stored comment instances;
			// RepoQueryAllLowerComments yields ShallowCopy results.
			return _QueryLowerComments(cntx, entity, queryptr, false);
		}
		
		//backs RepoQueryLowerComments()
		private IEnumerable<Comment> _QueryLowerComments(CallContext cntx, Post entity, SortToken queryptr, bool shallowCopy)
		{
			lock(SyncRoot)	{
			
				// Child comments are found by PostId. With a SortToken, its provider gets this
				// filtered sequence as Source and GenQuery builds the final query; a result
				// reported as not queryable raises "syntax error". Setting Source changes the
				// provider object, so a token reused across calls keeps the last source given.
				var _entities = CommentRepo.DataList.Where(d => d.PostId == entity.Id);
				if(queryptr==null){
					return _entities.
						Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}else{
					bool _isQueryable;
					// The cast requires the token's provider to be the Comment QueryProvider; any
					// other provider type throws InvalidCastException.
					var qp = (CommentRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out _isQueryable);
					if(_isQueryable) {
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		

		//equivalent to !shallowCopy RepoQueryLowerComments()
		public override IEnumerable<Comment> RepoQueryAllLowerComments(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerComments(cntx, entity, queryptr, true);
		}
		
		// Query filter for dependent PostHistory
		public override IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPostHistorys(cntx, entity, queryptr, false);
		}
		
		//backs RepoQueryLowerPostHistorys()
		private IEnumerable<PostHistory> _QueryLowerPostHistorys(CallContext cntx, Post entity, SortToken queryptr, bool shallowCopy)
		{
			lock(SyncRoot)	{
			
				// Same scheme as comments, keyed on PostHistory.PostId and using the PostHistory
				// QueryProvider.
				var _entities = PostHistoryRepo.DataList.Where(d => d.PostId == entity.Id);
				if(queryptr==null){
					return _entities.
						Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}else{
					bool _isQueryable;
					var qp = (PostHistoryRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out _isQueryable);
					if(_isQueryable) {
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		

		//equivalent to !shallowCopy RepoQueryLowerPostHistorys()
		public override IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPostHistorys(cntx, entity, queryptr, true);
		}
		
		// Query filter for dependent Post
		public override IEnumerable<Post> RepoQueryLowerPosts(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPosts(cntx, entity, queryptr, false);
		}
		
		//backs RepoQueryLowerPosts()
		private IEnumerable<Post> _QueryLowerPosts(CallContext cntx, Post entity, SortToken queryptr, bool shallowCopy)
		{
			lock(SyncRoot)	{
			
				// Reply posts are rows of this same list whose ParentId equals the post's Id.
				var _entities = DataList.Where(d => d.ParentId == entity.Id);
				if(queryptr==null){
					return _entities.
						Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}else{
					bool _isQueryable;
					var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out _isQueryable);
					if(_isQueryable) {
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		

		//equivalent to !shallowCopy RepoQueryLowerPosts()
		public override IEnumerable<Post> RepoQueryAllLowerPosts(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPosts(cntx, entity, queryptr, true);
		}
		
		// Query filter for dependent PostTag
		public override IEnumerable<PostTag> RepoQueryLowerPostTags(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPostTags(cntx, entity, queryptr, false);
		}
		
		//backs RepoQueryLowerPostTags()
		private IEnumerable<PostTag> _QueryLowerPostTags(CallContext cntx, Post entity, SortToken queryptr, bool shallowCopy)
		{
			lock(SyncRoot)	{
			
				// Same scheme, keyed on PostTag.PostId and using the PostTag QueryProvider.
				var _entities = PostTagRepo.DataList.Where(d => d.PostId == entity.Id);
				if(queryptr==null){
					return _entities.
						Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}else{
					bool _isQueryable;
					var qp = (PostTagRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out _isQueryable);
					if(_isQueryable) {
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		

		//equivalent to !shallowCopy RepoQueryLowerPostTags()
		public override IEnumerable<PostTag> RepoQueryAllLowerPostTags(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerPostTags(cntx, entity, queryptr, true);
		}
		
		// Query filter for dependent Vote
		public override IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerVotes(cntx, entity, queryptr, false);
		}
		
		//backs RepoQueryLowerVotes()
		private IEnumerable<Vote> _QueryLowerVotes(CallContext cntx, Post entity, SortToken queryptr, bool shallowCopy)
		{
			lock(SyncRoot)	{
			
				// Same scheme, keyed on Vote.PostId and using the Vote QueryProvider.
				var _entities = VoteRepo.DataList.Where(d => d.PostId == entity.Id);
				if(queryptr==null){
					return _entities.
						Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}else{
					bool _isQueryable;
					var qp = (VoteRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out _isQueryable);
					if(_isQueryable) {
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		

		//equivalent to !shallowCopy RepoQueryLowerVotes()
		public override IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, Post entity, SortToken queryptr)
		{
			return _QueryLowerVotes(cntx, entity, queryptr, true);
		}
		

		public void RepoLoadDependentsRecurs(CallContext cntx, Post entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// Downward pass. For each child set not excluded, children are fetched through the
			// RepoQueryAll variants and their deferred text fields are filled. Their upward links
			// are loaded with Post excluded, so the walk does not climb back here, and their own
			// dependents with the caller's exclusions. Results go into the Changed* arrays, which
			// the save worker processes in its child-save loops.
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.Comment)){
				var _entChangedCommentss = RepoQueryAllLowerComments(cntx, entity, null).ToArray();
				var repo1 = new CommentRepo();
				foreach(var _entCommentss in _entChangedCommentss) {
					_entCommentss.Text = repo1.RepoLoadEntityText(cntx, _entCommentss.Id).Item1;
					_entCommentss.IsTextLoaded = true;
					var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
					_excludedSets.Add(EntitySetType.Post); // always exclude upper links
					repo1.RepoLoadDependOnsRecurs(cntx, _entCommentss, _excludedSets.ToArray(), futherDrillSets);
					repo1.RepoLoadDependentsRecurs(cntx, _entCommentss, excludedSets, futherDrillSets);
				}
				entity.ChangedComments = _entChangedCommentss;
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.PostHistory)){
				var _entChangedPostHistorys = RepoQueryAllLowerPostHistorys(cntx, entity, null).ToArray();
				var repo1 = new PostHistoryRepo();
				foreach(var _entPostHistorys in _entChangedPostHistorys) {
					_entPostHistorys.Comment = repo1.RepoLoadEntityComment(cntx, _entPostHistorys.Id).Item1;
					_entPostHistorys.IsCommentLoaded = true;
					_entPostHistorys.Text = repo1.RepoLoadEntityText(cntx, _entPostHistorys.Id).Item1;
					_entPostHistorys.IsTextLoaded = true;
					var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
					_excludedSets.Add(EntitySetType.Post); // always exclude upper links
					repo1.RepoLoadDependOnsRecurs(cntx, _entPostHistorys, _excludedSets.ToArray(), futherDrillSets);
					repo1.RepoLoadDependentsRecurs(cntx, _entPostHistorys, excludedSets, futherDrillSets);
				}
				entity.ChangedPostHistorys = _entChangedPostHistorys;
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.Post)){
				// Each reply post passes the same excludedSets down, so this recursion reaches
				// every descendant in the reply tree.
				var _entChangedPostss = RepoQueryAllLowerPosts(cntx, entity, null).ToArray();
				var repo1 = new PostRepo();
				foreach(var _entPostss in _entChangedPostss) {
					_entPostss.Body = repo1.RepoLoadEntityBody(cntx, _entPostss.Id).Item1;
					_entPostss.IsBodyLoaded = true;
					var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
					_excludedSets.Add(EntitySetType.Post); // always exclude upper links
					repo1.RepoLoadDependOnsRecurs(cntx, _entPostss, _excludedSets.ToArray(), futherDrillSets);
					repo1.RepoLoadDependentsRecurs(cntx, _entPostss, excludedSets, futherDrillSets);
				}
				entity.ChangedPosts = _entChangedPostss;
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.PostTag)){
				var _entChangedPostTagss = RepoQueryAllLowerPostTags(cntx, entity, null).ToArray();
				var repo1 = new PostTagRepo();
				foreach(var _entPostTagss in _entChangedPostTagss) {
					var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
					_excludedSets.Add(EntitySetType.Post); // always exclude upper links
					repo1.RepoLoadDependOnsRecurs(cntx, _entPostTagss, _excludedSets.ToArray(), futherDrillSets);
					repo1.RepoLoadDependentsRecurs(cntx, _entPostTagss, excludedSets, futherDrillSets);
				}
				entity.ChangedPostTags = _entChangedPostTagss;
			}
			if(excludedSets==null || !excludedSets.Contains(EntitySetType.Vote)){
				var _entChangedVotess = RepoQueryAllLowerVotes(cntx, entity, null).ToArray();
				var repo1 = new VoteRepo();
				foreach(var _entVotess in _entChangedVotess) {
					var _excludedSets = new List<EntitySetType>(excludedSets??new EntitySetType[]{});
					_excludedSets.Add(EntitySetType.Post); // always exclude upper links
					repo1.RepoLoadDependOnsRecurs(cntx, _entVotess, _excludedSets.ToArray(), futherDrillSets);
					repo1.RepoLoadDependentsRecurs(cntx, _entVotess, excludedSets, futherDrillSets);
				}
				entity.ChangedVotes = _entChangedVotess;
			}
		}
		
		public override IEnumerable<EntityAbs<Post>> RepoLoadRoots(CallContext cntx)
		{
			// Roots are posts with a null ParentId. Each node wraps the stored post, carries a
			// ShallowCopy as DataBehind, and is marked ChildExists without checking; procChilds
			// recomputes the flag when children are loaded.
			foreach(var d in DataList.Where(d => d.ParentId == null))
			{
				var _e = new EntityAbs<Post>(d);
				_e.DataBehind = d.ShallowCopy(false, false);
				_e.ParentExists = false;
				_e.ChildExists = true;
				yield return _e;
			}
		}

		public override EntityAbs<Post> RepoLoadParent(CallContext cntx, EntityAbs<Post> node)
		{
			// The parent is found through DataBehind.ParentId. A root or a key with no match gives
			// null, which ends the upward climb in RepoLoadHierarchyRecurs.
			var parent = DataList.Where(d => d.Id == node.DataBehind.ParentId).SingleOrDefault();
			if(parent != null) {
				return new EntityAbs<Post>(parent) {
					DataBehind = parent.ShallowCopy(false, false),
					ChildExists=true
				};
			}
			return null;
		}

		public override IEnumerable<EntityAbs<Post>> RepoLoadChildren(CallContext cntx, EntityAbs<Post> node)
		{
			// Children are the posts whose ParentId equals the node's Id, each marked as having a
			// parent.
			foreach(var d in DataList.Where(d => (d.ParentId == node.DataBehind.Id)))
			{
				var _e = new EntityAbs<Post>(d);
				_e.DataBehind = d.ShallowCopy(false, false);
				_e.ParentExists = true;
				_e.ChildExists = true;
				yield return _e;
			}
		}

		/// <summary>
		/// Builds a tree around the starting post. It climbs up to uplev ancestors, or to a root
		/// when uplev is negative, then loads the start node's descendants; a negative lowlev means
		/// no depth limit. The topmost node reached is returned. With uplev 1 on a reply whose
		/// parent exists, one climb sets _lev to 1 and the parent becomes root; with uplev 0 the
		/// start node itself is returned.
		/// </summary>
		public override EntityAbs<Post> RepoLoadHierarchyRecurs(CallContext cntx, Post entity, int uplev = -1, int lowlev = -1)
		{
			var nodeLabel = entity.DistinctString;
			var h = new EntityAbs<Post>(entity);
			h.NodeLabel = nodeLabel;
			h.DataBehind =  entity.ShallowCopy(false, false);
			var root=h;
			var anchor = h;
			EntityAbs<Post> _prev = null;
			int _lev=0;
			if(uplev<0) {
				for(EntityAbs<Post> parent; (parent = RepoLoadParent(cntx, anchor)) != null; )
				{
					_prev = anchor;
					anchor = parent;
					_lev++;
					// Starting an ancestor at -_lev keeps the depth limit relative to the start
					// post. An ancestor one level up starts at -1, so with lowlev 2 it expands
					// levels -1, 0 and 1, which reaches two levels below the start post's own
					// level.
					if(lowlev<0)
						procChilds(cntx, new EntityAbs<Post>[]{anchor}, _prev);
					else
						procSomeChilds(cntx, new EntityAbs<Post>[]{anchor}, _prev, lowlev, -_lev);
				}
				root=anchor;
			} else {
				while(_lev<uplev) {
					var parent = RepoLoadParent(cntx, anchor);
					if(parent == null) {
						root=anchor;
						break;
					}
					_prev = anchor;
					anchor = parent;
					_lev++;
					if(lowlev<0)
						procChilds(cntx, new EntityAbs<Post>[]{anchor}, _prev);
					else
						procSomeChilds(cntx, new EntityAbs<Post>[]{anchor}, _prev, lowlev, -_lev);
					if(_lev == uplev)
						root = parent;
				}
			}
			var _es = new EntityAbs<Post>[]{h};
			if(lowlev<0)
				procChilds(cntx, _es, null);
			else
				procSomeChilds(cntx, _es, null, lowlev, 0);
			return root;
		}

		private void procChilds(CallContext cntx, EntityAbs<Post>[] cns, EntityAbs<Post> known_cn)
		{
			foreach(var cn in cns) {
				var es = RepoLoadChildren(cntx, cn);
				if(es != null) {
					var l_es = es.ToArray();
					cn.ChildExists = l_es.Length > 0;
					if(cn.ChildExists) {
						if(known_cn==null){
							cn.ChildEntities.AddRange(l_es);
							procChilds(cntx, l_es, null);
						}else{
							// known_cn is the node already built one level down. Its fresh
							// duplicate among the children, matched with IsEntityIdentical, is
							// swapped for it, so the tree links the existing node instead of a
							// second copy.
							var l_es2 = new List<EntityAbs<Post>>();
							foreach(var d in l_es) {
								if(d.DataBehind.IsEntityIdentical(known_cn.DataBehind)){
									l_es2.Add(known_cn);
								}else{
									l_es2.Add(d);
								}
							}
							cn.ChildEntities.AddRange(l_es2);
							procChilds(cntx, l_es2.ToArray(), null);
						}
					}
				} else
					cn.ChildExists = false;
				// IsChildsLoaded is set even when no children were found, marking the node as
				// fully expanded.
				cn.IsChildsLoaded = true;
			}
		}
		
		private void procSomeChilds(CallContext cntx, EntityAbs<Post>[] cns, EntityAbs<Post> known_cn, int maxlev, int lev)
		{
			// Expands while lev is below maxlev, adding one to lev for each generation down.
			if(lev<maxlev) {
				foreach(var cn in cns) {
					var es = RepoLoadChildren(cntx, cn);
					if(es != null) {
						var l_es = es.ToArray();
						cn.ChildExists = l_es.Length > 0;
						if(cn.ChildExists) {
							cn.IsChildsLoaded = true;
							if(known_cn==null){
								cn.ChildEntities.AddRange(l_es);
								procSomeChilds(cntx, l_es, null, maxlev, lev + 1);
							}else{
								var l_es2 = new List<EntityAbs<Post>>();
								foreach(var d in l_es) {
									if(d.DataBehind.IsEntityIdentical(known_cn.DataBehind)){
										l_es2.Add(known_cn);
									}else{
										l_es2.Add(d);
									}
								}
								cn.ChildEntities.AddRange(l_es2);
								procSomeChilds(cntx, l_es2.ToArray(), null, maxlev, lev+1);
							}
						}
					} else
						cn.ChildExists = false;
					cn.IsChildsLoaded = true;
				}
			} else {
				// Nodes at the depth limit are not queried. They are marked ChildExists true and
				// IsChildsLoaded false, so a consumer can fetch them later.
				foreach(var cn in cns) {
					cn.ChildExists = true; // mark non loadable onformity
					cn.IsChildsLoaded= false;
				}
			}
		}
		
		// return long count of Post entities based off constraints in query syntax tree object
		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{
			lock(SyncRoot)	{
			
				// Counts the whole list, or only what GenQuery keeps when a token is given; the
				// count is taken while the lock is held.
				var _entities = DataList.Select(d => d);
				if(queryptr==null) {
					return _entities.Count();
				} else {
					var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					var _qabl = qp.GenQuery(cntx, null, out var _is_queryable);
					if(_is_queryable) {
						return _qabl.Count();
					}
					throw new Exception("syntax error");
				}
			}
		}
		
		// return the query results based off constraints in GenQuery() object
		public override IEnumerable<Post> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			// Passes shallowCopy false, so stored instances are yielded; RepoQueryAll passes true
			// and yields ShallowCopy results.
			return _Query(cntx, queryptr, maxcount, false);
		}
		
		// backs RepoQuery() 
		private IEnumerable<Post> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			lock(SyncRoot)	{
			
				if(queryptr==null) {
					// Without a token, the result is a lazy sequence over DataList, and
					// ShallowCopy and Take run when the caller enumerates it. A null maxcount
					// means no limit, and 0 gives an empty result.
					IEnumerable<Post> _entities = DataList.
						Select(d => shallowCopy?d.ShallowCopy(false, false):d);

					if(maxcount != null)
						_entities = _entities.Take(maxcount.Value);
					return _entities;
				} else {
					// With a token, the unfiltered list becomes the provider's source. The chosen
					// items are materialized with ToList while the lock is held.
					IEnumerable<Post> _entities = DataList.Select(d => d);
					var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out var _is_queryable);
					if(_is_queryable) {
						if(maxcount != null)
							_entities = _entities.Take(maxcount.Value);
						return _entities.
							Select(d => shallowCopy ? d.ShallowCopy(false, false) : d).ToList();
					}
					throw new Exception("syntax error");
				}
			}
		}
		
		// equivalent to RepoQuery(cntx, queryptr, maxcount, true)
		public override IEnumerable<Post> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount, true);
		}
		
		// fetch count of entities specified by fkeys and the query syntax object
		public override long RepoConstraintQueryCount(CallContext cntx, PostSetConstraints constraints, SortToken queryptr)
		{
			lock(SyncRoot)	{
			
				// A null wrapper leaves its column unfiltered. A set wrapper requires equality
				// with its KeyValue, and a null KeyValue selects rows whose column is null. With
				// only OwnerUserIdWrap set to 7, every post owned by user 7 is counted, whatever
				// its type, editor or parent.
				var _entities = DataList.Where(d => (
				((constraints.PostTypeIdWrap == null)?true: d.PostTypeId == constraints.PostTypeIdWrap.KeyValue) && 
				((constraints.LastEditorUserIdWrap == null)?true: (d.LastEditorUserId == constraints.LastEditorUserIdWrap.KeyValue) || (d.LastEditorUserId == null && constraints.LastEditorUserIdWrap.KeyValue == null)) && 
				((constraints.OwnerUserIdWrap == null)?true: (d.OwnerUserId == constraints.OwnerUserIdWrap.KeyValue) || (d.OwnerUserId == null && constraints.OwnerUserIdWrap.KeyValue == null)) && 
				((constraints.ParentIdWrap == null)?true: (d.ParentId == constraints.ParentIdWrap.KeyValue) || (d.ParentId == null && constraints.ParentIdWrap.KeyValue == null)) ));
				if(queryptr==null) {
					return _entities.Count();
				} else {
					var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					var _qabl = qp.GenQuery(cntx, null, out var _is_queryable);
					if(_is_queryable) {
						return _qabl.Count();
					}
					throw new Exception("syntax error");
				}
			}
		}

		// find the foreign key sets from a set of PostSetConstraints with non-empty result sets
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, PostSetConstraints[] cnstSets, SortToken queryptr)
		{
			lock(SyncRoot)	{
				var l = new List<ConstraintsPtr>();
				// Adds one ConstraintsPtr for each constraint set that matches at least one post,
				// holding the set's index and match count. For counts 0, 4 and 2 the result is
				// [{1, 4}, {2, 2}], so indexes can skip. The token's provider is pointed at each
				// set's sequence in turn.
				for(var _i = 0; _i<cnstSets.Length; _i++) { 
					var constraints = cnstSets[_i];
					var _entities = DataList.Where(d => (
					((constraints.PostTypeIdWrap == null)?true: d.PostTypeId == constraints.PostTypeIdWrap.KeyValue) && 
					((constraints.LastEditorUserIdWrap == null)?true: (d.LastEditorUserId == constraints.LastEditorUserIdWrap.KeyValue) || (d.LastEditorUserId == null && constraints.LastEditorUserIdWrap.KeyValue == null)) && 
					((constraints.OwnerUserIdWrap == null)?true: (d.OwnerUserId == constraints.OwnerUserIdWrap.KeyValue) || (d.OwnerUserId == null && constraints.OwnerUserIdWrap.KeyValue == null)) && 
					((constraints.ParentIdWrap == null)?true: (d.ParentId == constraints.ParentIdWrap.KeyValue) || (d.ParentId == null && constraints.ParentIdWrap.KeyValue == null)) ));
					if(queryptr==null) {
						var _cnt = _entities.Count();
						if(_cnt > 0) {
							l.Add(new ConstraintsPtr {
								FkeysIndex = _i,
								ItemCount = _cnt
							});
						}
					} else {
						var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
						qp.Source = _entities;
						_entities = qp.GenQuery(cntx, null, out var _is_queryable);
						if(_is_queryable) {
							var _cnt = _entities.Count();
							if(_cnt > 0)
								l.Add(new ConstraintsPtr {
									FkeysIndex = _i,
									ItemCount=_cnt
								});
						} else throw new Exception("syntax error");
					}
				}
				return l.ToArray();
			}
		}
		
		// return the set of query results specified by PostSetConstraints instance and the
		public override IEnumerable<Post> RepoConstraintQuery(CallContext cntx, PostSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
		}
		
		/// <summary>
		/// Uses the same filter as the count methods, then the optional query, then maxcount. Both
		/// branches return lazy sequences, so filtering, Take and ShallowCopy run when the caller
		/// enumerates.
		/// </summary>
		private IEnumerable<Post> _ConstraintQuery(CallContext cntx, PostSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			lock(SyncRoot)	{
			
				if(queryptr == null) {
					IEnumerable<Post> _entities = DataList.
						Where(d => (
							((constraints.PostTypeIdWrap == null)?true: d.PostTypeId == constraints.PostTypeIdWrap.KeyValue) && 
							((constraints.LastEditorUserIdWrap == null)?true: (d.LastEditorUserId == constraints.LastEditorUserIdWrap.KeyValue) || (d.LastEditorUserId == null && constraints.LastEditorUserIdWrap.KeyValue == null)) && 
							((constraints.OwnerUserIdWrap == null)?true: (d.OwnerUserId == constraints.OwnerUserIdWrap.KeyValue) || (d.OwnerUserId == null && constraints.OwnerUserIdWrap.KeyValue == null)) && 
							((constraints.ParentIdWrap == null)?true: (d.ParentId == constraints.ParentIdWrap.KeyValue) || (d.ParentId == null && constraints.ParentIdWrap.KeyValue == null)) )).
						Select(d => shallowCopy?d.ShallowCopy(false, false):d);

					if(maxcount != null)
						_entities = _entities.Take(maxcount.Value);
					return _entities;
				} else {
					IEnumerable<Post> _entities = DataList.
						Where(d => (
							((constraints.PostTypeIdWrap == null)?true: d.PostTypeId == constraints.PostTypeIdWrap.KeyValue) && 
							((constraints.LastEditorUserIdWrap == null)?true: (d.LastEditorUserId == constraints.LastEditorUserIdWrap.KeyValue) || (d.LastEditorUserId == null && constraints.LastEditorUserIdWrap.KeyValue == null)) && 
							((constraints.OwnerUserIdWrap == null)?true: (d.OwnerUserId == constraints.OwnerUserIdWrap.KeyValue) || (d.OwnerUserId == null && constraints.OwnerUserIdWrap.KeyValue == null)) && 
							((constraints.ParentIdWrap == null)?true: (d.ParentId == constraints.ParentIdWrap.KeyValue) || (d.ParentId == null && constraints.ParentIdWrap.KeyValue == null)) ));
					var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
					qp.Source = _entities;
					_entities = qp.GenQuery(cntx, null, out var _is_queryable);
					if(_is_queryable) {
						if(maxcount != null)
							_entities = _entities.Take(maxcount.Value);
						return _entities.
							Select(d => shallowCopy?d.ShallowCopy(false, false):d);
					}
					throw new Exception("syntax error");
				}
			}
		}
		
		// equivalent to RepoConstraintQuery(cntx, constraints, queryptr, maxcount, true)
		public override IEnumerable<Post> RepoConstraintQueryAll(CallContext cntx, PostSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
		}
		
		/// <summary>
		/// Describes page boundaries rather than page contents: each page carries the first and
		/// last item of its slice of the query result, which resumes after prevlast. queryptr is
		/// required, since its provider is used with no null test.
		/// </summary>
		public override PostPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Post prevlast, int? maxblocks = null)
		{
			lock(SyncRoot)	{
			
				var _entities = DataList.Select(d => d);
				var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
				qp.Source = _entities;
				// GenQuery receives prevlast so the sequence starts after the last item of the
				// previous block.
				_entities = qp.GenQuery(cntx, prevlast, out var isqable);
				if(!isqable)
					throw new Exception("syntax error");
				// Normalize maxblocks into maxentries
				var totalentities = _entities.Count();
				int maxentries;
				int remn;
				bool is_last_block;
				if(maxblocks != null) {
					// When more items remain than maxblocks pages can hold, maxentries takes the
					// maxblocks value, every page is taken as full (remn 0), and the block is not
					// marked last.
					if(totalentities > maxblocks.Value * pagesize) {
						maxentries = maxblocks.Value;
						remn = 0;
						is_last_block = false;
					} else {
						// Without maxblocks, 23 items with pagesize 10 give remn 3 and maxentries
						// 3, covering items 0–9, 10–19 and 20–22; TotalPages is also 3. A count of
						// 20 gives remn 0 and 2 full pages. pagesize must be positive, since zero
						// makes the modulo throw DivideByZeroException.
						remn = totalentities % pagesize;
						maxentries = remn != 0 ? (totalentities / pagesize) + 1 : totalentities / pagesize;
						is_last_block = true;
					}
				} else {
					remn = totalentities % pagesize;
					maxentries = remn != 0 ? (totalentities / pagesize) + 1 : totalentities / pagesize;
					is_last_block = true;
				}
				var res = new PostPageBlock();
				res.TotalEntities = totalentities;
				res.TotalPages = totalentities % pagesize == 0 ? totalentities / pagesize : (totalentities / pagesize) + 1;
				if(maxentries > 0) {
					// Fetch items at 'pagesize' intervals without server side paging support
					var _l_entities = new List<Post>();
					for(int i=0; i < maxentries; i++) {
						// Only the final page shrinks to the remainder, and only when there is
						// one; every other page spans a full pagesize.
						var take = i < maxentries - 1 ? pagesize : remn == 0 ? pagesize : remn;
						// Take the first item in the interval
						var first = i == 0 ? _entities.Take(1).Single() : _entities.Skip(i * pagesize).Take(1).Single();
						_l_entities.Add(first.ShallowCopy(false, false));
						// Take the last item in the interval
						var last = _entities.Skip(i * pagesize + take - 1).Take(1).Single();
						_l_entities.Add(last.ShallowCopy(false, false));
					}
					// Transform the result into PostPage instances
					var l_pages = new List<PostPage>();
					// _l_entities holds (first, last) pairs in order, so page i/2 takes elements i
					// and i+1.
					for(int i=0; i<_l_entities.Count; i+=2) {
						var page = new PostPage(0);
						page.Index_ = i / 2;
						page.FirstItem = _l_entities[i];
						page.LastItem = _l_entities[i + 1];
						l_pages.Add(page);
					}
					res.IsLastBlock = is_last_block;
					if(maxblocks!=null && !res.IsLastBlock)
						res.IsLastBlock = _l_entities.Count < maxblocks.Value;
					if(res.IsLastBlock && l_pages.Count > 0)
						l_pages[l_pages.Count - 1].IsLastPage = true;
					res.Pages = l_pages.ToArray();
					res.BlockCount =  l_pages.Count;
				} else {
					// With no matching items the block still carries one empty page, so Pages is
					// not empty in this branch.
					res.BlockCount = 0;
					res.IsLastBlock = true;
					res.Pages = new PostPage[] {new PostPage(0)};
				}
				return res;
			}
		}
		
		// return query result items in Page format-able set that immediately follow prevlast in coll.
		public override IEnumerable<Post> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Post prevlast)
		{
			lock(SyncRoot) {
			
				var _entities = DataList.Select(d => d);
				var qp = (PostRepoBase.QueryProvider) queryptr.Provider;
				qp.Source = _entities;
				_entities = qp.GenQuery(cntx, prevlast, out var isqable);
				if(!isqable)
					throw new Exception("syntax error");
				// Returns at most pagesize items after prevlast as ShallowCopy results. Count
				// evaluates the query once before Take, and the final Select runs lazily over the
				// materialized list.
				var l = (_entities.Count() > pagesize) ?
					_entities.Select(d => d).Take(pagesize).ToList() :
					_entities.ToList();
				return l.
					Select(d => d.ShallowCopy(false, false));
			}
		}		
	}
}
