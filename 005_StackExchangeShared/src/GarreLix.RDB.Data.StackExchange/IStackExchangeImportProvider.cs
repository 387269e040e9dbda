/*
 * Describes a source that yields each Stack Exchange entity set as an enumerable sequence, taking
 * untyped source settings and reporting entity counts through a callback.
 */
namespace GarreLix.RDB.Data.StackExchange
{
using System;
using System.Collections.Generic;


	public interface IStackExchangeImportProvider
	{
		object DataSourceParams { get; set; }
		Action<EntitySetType, long> UpdateEntityCount { get; set; }

		IEnumerable<Badge> GetBadges();
		IEnumerable<Comment> GetComments();
		IEnumerable<PostHistory> GetPostHistorys();
		IEnumerable<PostHistoryType> GetPostHistoryTypes();
		IEnumerable<Post> GetPosts();
		/// <summary>
		/// Supplies a step for posts that takes a call context, a post service and an int-to-int
		/// dictionary.
		/// </summary>
		Action<CallContext, IPostService2, Dictionary<int, int>> PostPostProcessor { get; }
		IEnumerable<PostTag> GetPostTags();
		IEnumerable<PostType> GetPostTypes();
		IEnumerable<Tag> GetTags();
		IEnumerable<User> GetUsers();
		IEnumerable<Vote> GetVotes();
		IEnumerable<VoteType> GetVoteTypes();
	}
}
