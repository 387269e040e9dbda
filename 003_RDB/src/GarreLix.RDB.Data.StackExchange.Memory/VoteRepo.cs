/*
 * Keeps Vote entities in a process-wide static list and serves repository operations over it: add
 * or update, key and natural-key lookups, loading of related entities, filtered and constrained
 * queries, counts and page blocks. A save first cascades any changed or unsaved Post, User and
 * VoteType references through their own repositories. It then checks the three foreign keys
 * against those repositories' static lists and normalises the date. Finally it either appends the
 * vote with the next counter Id or matches an existing vote by PostId, VoteTypeId, UserId and
 * CreationDate. Most list reads and writes run under the static SyncRoot lock; some reads return
 * shallow copies, while RepoQuery and RepoConstraintQuery return the stored instances.
 * InitRelationship is meant to run after the lists are filled, so that loaders and the Id counter
 * reflect the stored data.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Globalization;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
	//--------------------------------
	// Repository and Storage 
	//--------------------------------

	public class VoteRepo : VoteRepoBase
	{
		/// <summary>
		/// One class-wide lock shared by every instance; DataList is static, so a per-instance lock
		/// would not serialise access to it.
		/// </summary>
		static private object SyncRoot = new Object();
		
		/// <summary>
		/// Static store shared by all VoteRepo instances; it stays null until first read through
		/// DataList, which is how InitRelationship and ResetRelationship tell that nothing has been
		/// loaded.
		/// </summary>
		internal static List<Vote> _dataList = null;
		internal static List<Vote> DataList 
		{
			get { return _dataList ?? (_dataList = new List<Vote>()); }
		}
		
		/// <summary>
		/// Next Id handed out on add; it starts at 1 and only ever rises, either through
		/// InitRelationship to one past the largest loaded Id or through the post-increment in
		/// _repoAddOrUpdate.
		/// </summary>
		internal static int __maxIdId = 1;
	
		/// <summary>
		/// Rebuilds every stored vote's lazy loaders and raises __maxIdId. Example: loaded Ids 3
		/// and 7 leave __maxIdId at 8, so the next add gets Id 8.
		/// </summary>
		internal static void InitRelationship() 
		{
			// auto-reconstructing relationship
			if (_dataList == null)
				return;
				
			foreach(Vote entity in 
				from d in _dataList select d){

				// The key is copied into a local before the lambda, so the loader looks up the
				// value held now; a later change to entity.PostId is not seen until the loaders
				// are rebuilt.
				int entity_PostId = entity.PostId;
				entity.AutoLoadPostRef = () => 
						PostRepo.DataList.Where(d => d.Id == entity_PostId).SingleOrDefault();
				int? entity_UserId = entity.UserId;
				entity.AutoLoadUserRef = () => 
						UserRepo.DataList.Where(d => (d.Id == entity_UserId)).SingleOrDefault();
				byte entity_VoteTypeId = entity.VoteTypeId;
				entity.AutoLoadVoteTypeRef = () => 
						VoteTypeRepo.DataList.Where(d => d.Id == entity_VoteTypeId).SingleOrDefault();
						
				entity.DistinctString = null;  // in case it was duplicated from template entity
				
				// adjust the next Id such that new added item wont collapse with old ones loaded.
				if (entity.Id >= __maxIdId)
					__maxIdId = entity.Id + 1;
					
			}
		}
		
		/// <summary>
		/// Drops resolved references and loaders on every stored vote, cutting object links into
		/// the Post, User and VoteType lists; InitRelationship puts the loaders back.
		/// </summary>
		internal static void ResetRelationship() 
		{
			// auto-reconstructing relationship
			if (_dataList == null)
				return;
				
			foreach(Vote entity in 
				from d in _dataList select d) {
				entity.DistinctString = null;  // in case it was duplicated from template entity
				entity.PostRef = null;
				entity.AutoLoadPostRef = null;
				entity.DistinctString = null;  // in case it was duplicated from template entity
				entity.UserRef = null;
				entity.AutoLoadUserRef = null;
				entity.DistinctString = null;  // in case it was duplicated from template entity
				entity.VoteTypeRef = null;
				entity.AutoLoadVoteTypeRef = null;
			}
		}

		// dont' need this, but define it to avoid null exception
		public override string NextJoin(string membname, string psetid)
		{ 
			return null;
		}
		
		public override bool RepoDoesExist(CallContext cntx)
		{ 
			// The in-memory store exists for the life of the process, so this reports true without
			// checking anything.
			return true;
		}
		
		/// <summary>
		/// Serialises saves through SyncRoot; the nested saves of related entities inside
		/// _repoAddOrUpdate also run while this lock is held.
		/// </summary>
		public override VoteUpdateResult RepoAddOrUpdate(CallContext cntx, Vote entity)
		{ lock(SyncRoot){
			return _repoAddOrUpdate(cntx, entity);
		}}

		/// <summary>
		/// Converts CreationDate to UTC and cuts it to millisecond precision by formatting and
		/// reparsing, so stored dates compare equal in the natural-key match. A Local or
		/// Unspecified value is treated as local time by ToUniversalTime. Example: a UTC value of
		/// 10:15:30.1234567 becomes 10:15:30.123.
		/// </summary>
		public static void NormalizeDateTime(Vote entity)
		{
			DateTime dt = entity.CreationDate;
			if (dt.Kind != DateTimeKind.Utc)
				dt = dt.ToUniversalTime();
			string s = dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
			// Parsing a string with an explicit offset yields local time, so ToUniversalTime is
			// needed again to get back a Utc-kind value.
			entity.CreationDate = DateTime.Parse(s + "+00:00").ToUniversalTime();
			return;
		}

		/// <summary>
		/// Saves one vote and reports the outcome through OpStatus bits. The bits are: 1 added, 2
		/// replaced, 4 duplicate skipped, 8 Id taken from the stored match, 32 foreign key missing,
		/// 64 an already-saved entity got a new Id, 128 a foreign key was rewritten after a fresh
		/// related Id, 1024 matched a stored vote with the same Id, 2048 a related save failed.
		/// Related references are saved first so their final Ids can be written into the foreign
		/// keys before validation.
		/// </summary>
		private VoteUpdateResult _repoAddOrUpdate(CallContext cntx, Vote entity)
		{  
			// UpdatedItem is the caller's own instance, so Id and foreign-key changes made below
			// are visible to the caller.
			VoteUpdateResult result = new VoteUpdateResult() 
				{ UpdatedItem = entity };

			// ensure upper object Post object (if any) is valid!
			if (entity.PostRef != null && 
			    (entity.PostRef.IsEntityChanged || ! entity.PostRef.IsPersisted))
			{
				// The Post is saved only when it is new or modified; its outcome decides whether
				// this vote can go on.
				var otherRepo = RDBContext.CreatePostRepo();
				var outcome = otherRepo.RepoAddOrUpdate(cntx, entity.PostRef);
				
				// if there is a validation error, return it within entity
				if ((outcome.ConflictItem != null) || (outcome.UpdatedItem == null))
				{
					// A rejected or missing related result stops the save before anything is
					// stored, and the vote itself comes back as ConflictItem with bit 2048.
					result.OpStatus |= 2048; 
					result.ConflictItem = entity; // then return this one instead
					return result;
				}
				
				// Any of bits 4, 32, 2048 or 4096 in the related outcome stops the save; the
				// outcome's bits are passed back in RelatedOpStatus.
				if ((outcome.OpStatus & 4) != 0 ||
					(outcome.OpStatus & 32) != 0 ||
					(outcome.OpStatus & 2048) != 0 ||
					(outcome.OpStatus & 4096) != 0)
				{
					result.OpStatus |= 2048; 
					result.RelatedOpStatus = outcome.OpStatus;
					return result;
				}
				
				// result id may be changed if the entity already existed in repository.
				if (entity.PostId != outcome.UpdatedItem.Id)
				{	
					// The foreign key follows the Id the related repository settled on; bit 128 is
					// added only when that Id came from a fresh assignment, marked by bit 64.
					entity.PostId = outcome.UpdatedItem.Id;
				
					// rid arrow for downstreams related ids, if current object id changed!
					if ((outcome.OpStatus & 64) != 0)
						result.OpStatus |= 128; 
				}
			}
	
			// ensure upper object User object (if any) is valid!
			if (entity.UserRef != null && 
			    (entity.UserRef.IsEntityChanged || ! entity.UserRef.IsPersisted))
			{
				// Same cascade as for Post; User is optional, so a null UserRef skips it and
				// leaves UserId as given.
				var otherRepo = RDBContext.CreateUserRepo();
				var outcome = otherRepo.RepoAddOrUpdate(cntx, entity.UserRef);
				
				// if there is a validation error, return it within entity
				if ((outcome.ConflictItem != null) || (outcome.UpdatedItem == null))
				{
					result.OpStatus |= 2048; 
					result.ConflictItem = entity; // then return this one instead
					return result;
				}
				
				if ((outcome.OpStatus & 4) != 0 ||
					(outcome.OpStatus & 32) != 0 ||
					(outcome.OpStatus & 2048) != 0 ||
					(outcome.OpStatus & 4096) != 0)
				{
					result.OpStatus |= 2048; 
					result.RelatedOpStatus = outcome.OpStatus;
					return result;
				}
				
				// result id may be changed if the entity already existed in repository.
				if (entity.UserId != outcome.UpdatedItem.Id)
				{	
					entity.UserId = outcome.UpdatedItem.Id;
				
					// rid arrow for downstreams related ids, if current object id changed!
					if ((outcome.OpStatus & 64) != 0)
						result.OpStatus |= 128; 
				}
			}
	
			// ensure upper object VoteType object (if any) is valid!
			if (entity.VoteTypeRef != null && 
			    (entity.VoteTypeRef.IsEntityChanged || ! entity.VoteTypeRef.IsPersisted))
			{
				// Same cascade for VoteType, whose Id is a byte.
				var otherRepo = RDBContext.CreateVoteTypeRepo();
				var outcome = otherRepo.RepoAddOrUpdate(cntx, entity.VoteTypeRef);
				
				// if there is a validation error, return it within entity
				if ((outcome.ConflictItem != null) || (outcome.UpdatedItem == null))
				{
					result.OpStatus |= 2048; 
					result.ConflictItem = entity; // then return this one instead
					return result;
				}
				
				if ((outcome.OpStatus & 4) != 0 ||
					(outcome.OpStatus & 32) != 0 ||
					(outcome.OpStatus & 2048) != 0 ||
					(outcome.OpStatus & 4096) != 0)
				{
					result.OpStatus |= 2048; 
					result.RelatedOpStatus = outcome.OpStatus;
					return result;
				}
				
				// result id may be changed if the entity already existed in repository.
				if (entity.VoteTypeId != outcome.UpdatedItem.Id)
				{	
					entity.VoteTypeId = outcome.UpdatedItem.Id;
				
					// rid arrow for downstreams related ids, if current object id changed!
					if ((outcome.OpStatus & 64) != 0)
						result.OpStatus |= 128; 
				}
			}
	
			// validate PostId (if has value) and NOT in PostSet, then return orphan code.
			if (PostRepo.DataList.Where(d => d.Id == entity.PostId).SingleOrDefault() == null)
			{
				// With IgnoreInvalideItems the vote is skipped with bit 32 and nothing is stored;
				// otherwise an exception is thrown. PostId is checked even when zero, while UserId
				// further down is checked only when it has a value.
				if (cntx.IgnoreInvalideItems)
				{
					result.OpStatus |= 32; 
					return result;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			// validate UserId (if has value) and NOT in UserSet, then return orphan code.
			if (entity.UserId.HasValue && UserRepo.DataList.Where(d => (d.Id == entity.UserId)).SingleOrDefault() == null)
			{
				if (cntx.IgnoreInvalideItems)
				{
					result.OpStatus |= 32; 
					return result;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			// validate VoteTypeId (if has value) and NOT in VoteTypeSet, then return orphan code.
			if (VoteTypeRepo.DataList.Where(d => d.Id == entity.VoteTypeId).SingleOrDefault() == null)
			{
				// VoteTypeId is checked like PostId, so a vote whose VoteType row is absent is not
				// stored.
				if (cntx.IgnoreInvalideItems)
				{
					result.OpStatus |= 32; 
					return result;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			// Normalising before the lookup makes CreationDate comparable with stored values,
			// which went through the same normalisation when they were saved.
			NormalizeDateTime(entity); 
			
			entity.NormalizeValues();
			
			// Matches by natural key, not by Id. SingleOrDefault throws if two stored votes share
			// that key; the add path below adds only when no match exists.
			Vote existEntity = DataList.Where(
				d => d.PostId == entity.PostId && d.VoteTypeId == entity.VoteTypeId && d.UserId == entity.UserId && d.CreationDate == entity.CreationDate).SingleOrDefault();

			if (existEntity == null)  // Add part 
			{ 
				int prevId = entity.Id;
				// The incoming Id is replaced by the counter value. Example: with __maxIdId at 8,
				// a vote posted with Id 3 is stored as 8 and the counter moves to 9.
				entity.Id = __maxIdId++;
				
				// rid arrow for downstreams related ids, if current object id changed!
				if (entity.IsPersisted && prevId != entity.Id) // only when it is earlier persisted
					result.OpStatus |= 64; 
					
				// The caller's instance itself goes into the list, so later changes the caller
				// makes to it reach the stored vote.
				DataList.Add(entity);
				result.OpStatus |= 1; 
				// Listeners receive the accumulated bits, which include 64 when the Id was
				// replaced on a persisted entity.
				RDBContext.OnEntityUpdated(EntitySetType.Vote, result.OpStatus, entity);
			}
			else  // Duplication or Update 
			{	
				bool bCopyValue = false;
				
				// if the saving entity is partially loaded, we always do update 
				// otherwise we consider a dup object
				// if it is duped, we then check overriden flag to decide either
				// exception or copy it. 
				if (entity.IsPersisted  ||
					cntx.OverrideExisting ||
					!bCopyValue)
				{ 
					// Walks by index so that the matching slot can be overwritten in place when
					// values are copied.
					for(var i=0; i<DataList.Count; i++)
					{
					 	if (DataList[i].PostId == entity.PostId && DataList[i].VoteTypeId == entity.VoteTypeId && DataList[i].UserId == entity.UserId && DataList[i].CreationDate == entity.CreationDate){
							// rid arrow for downstreams related ids, if current object id changed!
							if (entity.Id != existEntity.Id)
							{	
								// The caller's instance takes the stored Id so it refers to the
								// existing vote; bit 8 tells the caller its Id changed.
								entity.Id = existEntity.Id;
								result.OpStatus |= 8; 
							}
						
							// merge if it is partial-entity, 
							if (bCopyValue)
							{ 
								// Puts the caller's instance in place of the stored one and clears
								// the old instance's loaders, then reports bit 2.
								DataList[i] = entity;
								
								// pointer cleansing old ones to let it regenerate new content. 
								existEntity.AutoLoadPostRef = null;
								existEntity.AutoLoadUserRef = null;
								existEntity.AutoLoadVoteTypeRef = null;

								result.OpStatus |= 2; 
								RDBContext.OnEntityUpdated(EntitySetType.Vote, result.OpStatus, entity);
								break;
							}
							else 
							{
								if ((result.OpStatus & 8) != 0)
									break; 
								
								// Bit 1024 marks a match whose Id already agreed with the stored
								// vote.
								result.OpStatus |= 1024; 
								break;
							}
						}
					}
				}
				else // duplicated entity in repository 
				{
					if (cntx.IgnoreInvalideItems)
						result.OpStatus |= 4; 
					else
						throw new Exception("Overwriting existing entity is not allowed");
				}
			}
			
			// put delegate functions to make self lookup of up-level referenced object
			int entity_PostId = entity.PostId;
			// Loaders are rebuilt from the final foreign keys after any Id rewrites above, on both
			// the add and match paths. The early returns skip this step and the flags below.
			entity.AutoLoadPostRef = () => 
					PostRepo.DataList.Where(d => d.Id == entity_PostId).SingleOrDefault();
			int? entity_UserId = entity.UserId;
			entity.AutoLoadUserRef = () => 
					UserRepo.DataList.Where(d => (d.Id == entity_UserId)).SingleOrDefault();
			byte entity_VoteTypeId = entity.VoteTypeId;
			entity.AutoLoadVoteTypeRef = () => 
					VoteTypeRepo.DataList.Where(d => d.Id == entity_VoteTypeId).SingleOrDefault();
					
		    // With IsPersisted true, a later add of this same instance under a new Id sets bit 64.
		    entity.IsPersisted = true;
		    
			entity.IsEntityChanged = false;
			
			entity.DistinctString = null; // it might be by mass-copying values
			
			return result; 
			
		}
		
		/// <summary>
		/// Returns a ShallowCopy of the vote with this Id, or null when none has it; Ids are unique
		/// because adds draw them from __maxIdId.
		/// </summary>
		public override Vote RepoLookupByKey(CallContext cntx, int _Id)
		{ lock(SyncRoot){
		
			return 
				(from d in DataList
				where
					d.Id == _Id 
				select d.ShallowCopy(false, false)).SingleOrDefault();
		}}
		
		/// <summary>
		/// Looks up the vote and then fills its references. A missing Id yields null, and both
		/// recursive loaders return at once on null.
		/// </summary>
		public override Vote RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			Vote entity = RepoLookupByKey(  cntx
				/*pk*/			, _Id);

			// ensure to excluding the sets already loaded
			RepoLoadDependOnsRecurs   (cntx, entity, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs  (cntx, entity, excludedSets, futherDrillSets);

			return entity;
		}
		
		/// <summary>
		/// Returns every natural-key match as shallow copies. UserId uses nullable equality, so
		/// null finds only votes without a user. CreationDate must equal the stored normalised
		/// value exactly, meaning a UTC date cut to milliseconds.
		/// </summary>
		public override List<Vote> RepoLookupByNature(CallContext cntx, int _PostId, byte _VoteTypeId, System.Nullable<int> _UserId, DateTime _CreationDate)
		{ lock(SyncRoot){
		
			return 
				(from d in DataList
				where
					d.PostId == _PostId && 
					d.VoteTypeId == _VoteTypeId && 
					d.UserId == _UserId && 
					d.CreationDate == _CreationDate 
				select d.ShallowCopy(false, false)).ToList();
		}}
		
		/// <summary>
		/// Reads PostRepo's static list under this class's lock and returns null when PostId has no
		/// match.
		/// </summary>
		public override Post LoadUpperPostRef(CallContext cntx, Vote entity)
		{ lock(SyncRoot){
		
			return 
				(from d in PostRepo.DataList
				where
					d.Id == entity.PostId 
				select d.ShallowCopy(false, false)).SingleOrDefault();
		}}
		
		public override User LoadUpperUserRef(CallContext cntx, Vote entity)
		{ lock(SyncRoot){
		
			// d.Id is never null, so a vote with a null UserId gets null back here.
			return 
				(from d in UserRepo.DataList
				where
					d.Id == entity.UserId 
				select d.ShallowCopy(false, false)).SingleOrDefault();
		}}
		
		public override VoteType LoadUpperVoteTypeRef(CallContext cntx, Vote entity)
		{ lock(SyncRoot){
		
			return 
				(from d in VoteTypeRepo.DataList
				where
					d.Id == entity.VoteTypeId 
				select d.ShallowCopy(false, false)).SingleOrDefault();
		}}
		
		
		/// <summary>
		/// Walks upward from the vote to its Post, User and VoteType, skipping any set named in
		/// excludedSets. Each missing reference and its lazily loaded text are loaded, then the
		/// walk recurses into that repository. For a set named in futherDrillSets it also loads the
		/// referenced entity's dependents, with Vote and the pattern's RelatedSets added to the
		/// exclusions so the walk does not come back down to votes.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, Vote entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if (entity == null)
				return; 
			
			// bypass loading the same type set as the loading origin.
			if (excludedSets == null ||   
				!Array.Exists(excludedSets, c => c == EntitySetType.Post ))
			{
				var memberRepo = new PostRepo();
			
				// make sure upper-level referenced object is loaded
				if (entity.PostRef == null)
					entity.PostRef = LoadUpperPostRef(cntx, entity);
					
				// make sure all of lazy loadable fields are already loaded.
				if (! entity.PostRef.IsBodyLoaded)
				{
					// Body is loaded apart from the rest of the Post; the flag stops a second load
					// on a later walk.
					entity.PostRef.Body = memberRepo.RepoLoadEntityBody(
							 cntx, entity.PostRef.Id).Item1;
					entity.PostRef.IsBodyLoaded = true;
				}

				memberRepo.RepoLoadDependOnsRecurs(
						cntx, entity.PostRef, excludedSets, futherDrillSets);
						
				if (futherDrillSets != null)
				{
					// Each set type may appear at most once in futherDrillSets; SingleOrDefault
					// throws if Post is listed twice.
					EntitySetRelation threadingPattern = futherDrillSets.Where(
						d => d.SetType == EntitySetType.Post 
						).SingleOrDefault();
						
					if (threadingPattern != null)
					{
						// A new list is built so the caller's excludedSets array stays unchanged
						// for the User and VoteType branches below.
						var futExcludSets = excludedSets != null ?  
							new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						futExcludSets.Add(EntitySetType.Vote); 

						if (threadingPattern.RelatedSets != null && 
							threadingPattern.RelatedSets.Length > 0)
						futExcludSets.AddRange(threadingPattern.RelatedSets);
					
						memberRepo.RepoLoadDependentsRecurs( 
							cntx, entity.PostRef, futExcludSets.ToArray(), futherDrillSets);
					}
				}

			}
		
			// bypass loading the same type set as the loading origin.
			if (excludedSets == null ||   
				!Array.Exists(excludedSets, c => c == EntitySetType.User ))
			{
				var memberRepo = new UserRepo();
			
				// make sure upper-level referenced object is loaded
				if (entity.UserRef == null && entity.UserId.HasValue)
					entity.UserRef = LoadUpperUserRef(cntx, entity);
					
				// UserId is nullable, so a vote without a user skips the whole User branch.
				if (entity.UserRef != null)
				{
				// make sure all of lazy loadable fields are already loaded.
				if (! entity.UserRef.IsAboutMeLoaded)
				{
					entity.UserRef.AboutMe = memberRepo.RepoLoadEntityAboutMe(
							 cntx, entity.UserRef.Id).Item1;
					entity.UserRef.IsAboutMeLoaded = true;
				}

				memberRepo.RepoLoadDependOnsRecurs(
						cntx, entity.UserRef, excludedSets, futherDrillSets);
						
				if (futherDrillSets != null)
				{
					EntitySetRelation threadingPattern = futherDrillSets.Where(
						d => d.SetType == EntitySetType.User 
						).SingleOrDefault();
						
					if (threadingPattern != null)
					{
						var futExcludSets = excludedSets != null ?  
							new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						futExcludSets.Add(EntitySetType.Vote); 

						if (threadingPattern.RelatedSets != null && 
							threadingPattern.RelatedSets.Length > 0)
						futExcludSets.AddRange(threadingPattern.RelatedSets);
					
						memberRepo.RepoLoadDependentsRecurs( 
							cntx, entity.UserRef, futExcludSets.ToArray(), futherDrillSets);
					}
				}
				}
			}
		
			// bypass loading the same type set as the loading origin.
			if (excludedSets == null ||   
				!Array.Exists(excludedSets, c => c == EntitySetType.VoteType ))
			{
				var memberRepo = new VoteTypeRepo();
			
				// make sure upper-level referenced object is loaded
				if (entity.VoteTypeRef == null)
					entity.VoteTypeRef = LoadUpperVoteTypeRef(cntx, entity);
					

				// No lazily loaded VoteType field is handled here, so this branch goes straight to
				// recursion.
				memberRepo.RepoLoadDependOnsRecurs(
						cntx, entity.VoteTypeRef, excludedSets, futherDrillSets);
						
				if (futherDrillSets != null)
				{
					EntitySetRelation threadingPattern = futherDrillSets.Where(
						d => d.SetType == EntitySetType.VoteType 
						).SingleOrDefault();
						
					if (threadingPattern != null)
					{
						var futExcludSets = excludedSets != null ?  
							new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						futExcludSets.Add(EntitySetType.Vote); 

						if (threadingPattern.RelatedSets != null && 
							threadingPattern.RelatedSets.Length > 0)
						futExcludSets.AddRange(threadingPattern.RelatedSets);
					
						memberRepo.RepoLoadDependentsRecurs( 
							cntx, entity.VoteTypeRef, futExcludSets.ToArray(), futherDrillSets);
					}
				}
			}
		}
		
		/// <summary>
		/// Votes have no dependent sets in this repository, so only the null check runs.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, Vote entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{ 
			if (entity == null)
				return; 
		}
		
		/// <summary>
		/// Counts all votes, or only those the SortToken's provider selects. The provider's Source
		/// is set to the list before GenQuery builds the filtered query, and a failed build throws.
		/// </summary>
		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{ 
			IEnumerable<Vote> query;
			bool success;

			long queryCount;
			lock(SyncRoot){
			
			query = 
				from d in DataList
				select d;

			if (queryptr == null)
			{
				// empty clause guarantees to free of syntax error
				queryCount = query.Count();
			}
			else
			{
				QueryProvider provider = queryptr.Provider as QueryProvider;
				provider.Source = query;

				// A null previous item makes the provider query from the start of the set rather
				// than after a page boundary.
				query = provider.GenQuery(cntx, null, out success);

				if (success)
				{
					queryCount = query.Count();
				}
				else
				{
					throw new Exception("syntax error");
				}
			}
			}
			
			return queryCount;
		}
		
		/// <summary>
		/// Returns the stored instances themselves, whereas RepoQueryAll returns shallow copies.
		/// </summary>
		public override IEnumerable<Vote> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount, false);
		}
		
		/// <summary>
		/// Builds the result under the lock, with shallowCopy choosing between stored votes and
		/// copies. Take is applied before the copy projection, so at most maxcount items are
		/// projected.
		/// </summary>
		private IEnumerable<Vote> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{ 
			IEnumerable<Vote> query;
			bool success;

			IEnumerable<Vote> outQuer;
			lock(SyncRoot){
			
			if (queryptr == null)
			{
				// empty clause guarantees to free of syntax error

				query = DataList.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				
				if (maxcount != null)
					query = query.Take(maxcount.Value);

				outQuer = query;
			}
			else
			{
				query = 
					from d in DataList
					select d;
					
				QueryProvider provider = queryptr.Provider as QueryProvider;
				provider.Source = query;

				query = provider.GenQuery(cntx, null, out success);

				if (success)
				{
					if (maxcount != null)
						query = query.Take(maxcount.Value);
						
					outQuer = query.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}
				else
				{
					throw new Exception("syntax error");
				}
			}
			}
			
			return outQuer;
		} 
		
		public override IEnumerable<Vote> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount);
		}
		
		/// <summary>
		/// Counts votes that pass the constraints and then any SortToken filter. Each Wrap left
		/// null drops that column from the filter. Example: with only PostIdWrap set, to KeyValue
		/// 5, it counts every vote on post 5 across all types and users.
		/// </summary>
		public override long RepoConstraintQueryCount(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr)
		{
			IEnumerable<Vote> query;
			bool success;

			long queryCount;
			lock(SyncRoot){
			
			query = DataList.Where( 
				d => (constraints.PostIdWrap == null || d.PostId == constraints.PostIdWrap.KeyValue) && (constraints.VoteTypeIdWrap == null || d.VoteTypeId == constraints.VoteTypeIdWrap.KeyValue) && (constraints.UserIdWrap == null || d.UserId == constraints.UserIdWrap.KeyValue)   
				);

			if (queryptr == null)
			{
				// empty clause guarantees to free of syntax error
				queryCount = query.Count();
			}
			else
			{
				QueryProvider provider = queryptr.Provider as QueryProvider;
				provider.Source = query;

				query = provider.GenQuery(cntx, null, out success);

				if (success)
				{
					queryCount = query.Count();
				}
				else
				{
					throw new Exception("syntax error");
				}
			}
			}
			
			return queryCount;
		}
		
		/// <summary>
		/// Runs each constraint set on its own and reports only those with matches, keeping each
		/// set's position in cnstSets. Example: counts 0, 4 and 1 give two pointers, {FkeysIndex 1,
		/// ItemCount 4} and {FkeysIndex 2, ItemCount 1}.
		/// </summary>
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, VoteSetConstraints[] cnstSets, SortToken queryptr)
		{
			IEnumerable<Vote> query;
			bool success;

			var ptrList = new List<ConstraintsPtr>();
			lock(SyncRoot){
			
			for(int i=0; i<cnstSets.Length; i++)
			{
				var constraints = cnstSets[i];
				query = DataList.Where(
					d => (constraints.PostIdWrap == null || d.PostId == constraints.PostIdWrap.KeyValue) && (constraints.VoteTypeIdWrap == null || d.VoteTypeId == constraints.VoteTypeIdWrap.KeyValue) && (constraints.UserIdWrap == null || d.UserId == constraints.UserIdWrap.KeyValue)   
				);

				if (queryptr == null)
				{
					// empty clause guarantees to free of syntax error
					var count = query.Count();
					if (count > 0)
						ptrList.Add(new ConstraintsPtr{ FkeysIndex = i, 
								 ItemCount = count });
				}
				else
				{
					QueryProvider provider = queryptr.Provider as QueryProvider;
					// The same provider is used for every set, so its Source is reset before each
					// GenQuery.
					provider.Source = query;

					query = provider.GenQuery(cntx, null, out success);

					if (success)
					{
						var count = query.Count();
						if (count > 0)
							ptrList.Add(new ConstraintsPtr{ FkeysIndex = i, 
								  ItemCount = count });
					}
					else
					{
						throw new Exception("syntax error");
					}
				}
			}
			}
			
			return ptrList.ToArray();
		}
		
		public override IEnumerable<Vote> RepoConstraintQuery(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
		}
		
		/// <summary>
		/// Applies the constraint filter, then the optional SortToken query, then maxcount.
		/// RepoConstraintQuery passes shallowCopy false to get stored votes, and
		/// RepoConstraintQueryAll passes true to get copies.
		/// </summary>
		private IEnumerable<Vote> _ConstraintQuery(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{ 
			IEnumerable<Vote> query;
			bool success;

			lock(SyncRoot){
			IEnumerable<Vote> outQuer;
			
			if (queryptr == null)
			{
				// empty clause guarantees to free of syntax error
				
				query = DataList.Where( 
					d => (constraints.PostIdWrap == null || d.PostId == constraints.PostIdWrap.KeyValue) && (constraints.VoteTypeIdWrap == null || d.VoteTypeId == constraints.VoteTypeIdWrap.KeyValue) && (constraints.UserIdWrap == null || d.UserId == constraints.UserIdWrap.KeyValue)   
				).Select(d => 
					shallowCopy ? d.ShallowCopy(false, false) : d);
					
				if (maxcount != null)
					query = query.Take(maxcount.Value);
		
				outQuer = query;

			}
			else
			{
				query = DataList.Where( 
					d => (constraints.PostIdWrap == null || d.PostId == constraints.PostIdWrap.KeyValue) && (constraints.VoteTypeIdWrap == null || d.VoteTypeId == constraints.VoteTypeIdWrap.KeyValue) && (constraints.UserIdWrap == null || d.UserId == constraints.UserIdWrap.KeyValue)   
				);
					
				QueryProvider provider = queryptr.Provider as QueryProvider;
				provider.Source = query;

				query = provider.GenQuery(cntx, null, out success);

				if (success)
				{
					if (maxcount != null)
						query = query.Take(maxcount.Value);
						
					outQuer = query.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d);
				}
				else
				{
					throw new Exception("syntax error");
				}
			}
			
			return outQuer;
			}
		}
		
		public override IEnumerable<Vote> RepoConstraintQueryAll(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount);
		}
		
		/// <summary>
		/// Splits the ordered query after prevlast into pages of pagesize, at most maxblocks of
		/// them, and returns only each page's first and last vote as copies. Example: 25 rows,
		/// pagesize 10 and no maxblocks give trunksize 5 and three pages ending at positions 9, 19
		/// and 24, with IsLastBlock true.
		/// </summary>
		public override VotePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Vote prevlast, int? maxblocks = null)
		{
			IEnumerable<Vote> query;
			bool success;

			lock(SyncRoot){
				
			query = DataList.Select(d => d);
				
			// queryptr must not be null here, because its Provider is read without a check.
			QueryProvider provider = queryptr.Provider as QueryProvider;
			provider.Source = query;

			query = provider.GenQuery(cntx, prevlast, out success);
				
			if (! success)
				throw new Exception("syntax error");
				
			var rowcount = query.Count();
			
			int blockcount;
			int trunksize;
			bool toEndCollection;

			// When more rows remain than maxblocks full pages can hold, exactly maxblocks full
			// pages are made and the block is not the last. Example: 25 rows, pagesize 10 and
			// maxblocks 2 give two pages of 10 with trunksize 0.
			if (maxblocks != null)
			{	
				if (rowcount > maxblocks.Value * pagesize)
				{
					blockcount = maxblocks.Value;
					trunksize = 0;
					toEndCollection = false;
				}
				else
				{
					// A non-zero remainder adds one short final page; a pagesize of zero makes
					// this throw DivideByZeroException.
					trunksize = rowcount % pagesize;
					
					blockcount = trunksize != 0 ? 
						 rowcount / pagesize + 1 : rowcount / pagesize ;
						
					toEndCollection = true;
				}
			}
			else
			{	
				trunksize = rowcount % pagesize;
				
				blockcount = trunksize != 0 ? 
					 rowcount / pagesize + 1 : rowcount / pagesize ;

				toEndCollection = true;

			}

			VotePageBlock retval = new VotePageBlock();
			retval.TotalEntities = rowcount;

			// TotalPages counts every page after prevlast, even when maxblocks limits how many
			// pages are returned.
			retval.TotalPages = rowcount%pagesize == 0 ? 
				rowcount/pagesize : rowcount/pagesize + 1;
				
			if (blockcount > 0) 
			{
				List<Vote> tempList = new List<Vote>();

				for (int i=0; i < blockcount; i++)
				{

					// Only the final page may be short, and only when trunksize is non-zero.
					int size = i < blockcount-1 ? pagesize : 
							(trunksize == 0 ? pagesize : trunksize) ;

					// The first item sits at i * pagesize and the last at i * pagesize + size - 1;
					// Single throws if either position is past the end.
					Vote firstItem = (i == 0) ? query.Take(1).Single() : 
						query.Skip(i * pagesize).Take(1).Single();
					tempList.Add(firstItem.ShallowCopy(false, false));
					
					Vote lastItem = query.Skip(i * pagesize + size - 1).Take(1).Single();
					tempList.Add(lastItem.ShallowCopy(false, false));
				}
				
				List<VotePage> pages = new List<VotePage>();
				
				// tempList holds first and last items in pairs, so the loop steps by two and the
				// page index is o / 2.
				for (int o = 0; o < tempList.Count; o+=2)
				{
					var page = new VotePage(0);
					
					page.Index_ = o/2;
					page.FirstItem = tempList[o];
					page.LastItem = tempList[o+1];
					 
					pages.Add(page);
				}
				
				
				retval.IsLastBlock = toEndCollection;
				if (maxblocks != null && !retval.IsLastBlock)
					retval.IsLastBlock = (tempList.Count < maxblocks.Value);
				
				// IsLastPage is set only on the final page of a block that is the last one.
				if (retval.IsLastBlock && pages.Count > 0)
					pages[pages.Count-1].IsLastPage = true;
					
				retval.Pages = pages.ToArray();
				retval.BlockCount = pages.Count;
			}
			else
			{
				// With no rows, one empty page is returned, so in this case Pages is still not
				// empty.
				retval.BlockCount = 0;
				retval.IsLastBlock = true;
				retval.Pages = new VotePage[] { new VotePage(0) };
			}

			return retval;
			}
		}
		
		/// <summary>
		/// Returns the first pagesize votes after prevlast as shallow copies, or all of them when
		/// fewer remain.
		/// </summary>
		public override IEnumerable<Vote> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Vote prevlast)
		{
			IEnumerable<Vote> query;
			bool success;

			lock(SyncRoot){
				
			query = DataList.Select(d => d);
				
			QueryProvider provider = queryptr.Provider as QueryProvider;
			provider.Source = query;

			query = provider.GenQuery(cntx, prevlast, out success);
				
			if (! success)
				throw new Exception("syntax error");
			
			var pgitem = (query.Count() > pagesize) ?
				query.Select(d => d).ToList().Take(pagesize).ToList() : 
				query.ToList();
				
			return pgitem.Select(d => d.ShallowCopy(false, false));

			}
		}
		
	}
}
