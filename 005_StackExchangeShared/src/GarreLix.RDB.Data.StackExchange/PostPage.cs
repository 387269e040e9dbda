/*
 * Holds one page of posts for data-contract serialization. It stores a zero-based index set by the
 * constructor and derives a one-based page number from it. It also carries the first and last
 * posts, a last-page flag and the list of items; the list has no DataMember attribute.
 */
namespace GarreLix.RDB.Data.StackExchange
{
   using System;
   using System.Collections.Generic;
   using System.Runtime.Serialization  ;

   [Serializable]
   [ DataContract]
    public  class  PostPage
    {

     private int                       _index    ;

     [ DataMember ] 
     public int                        Index_           {  get { return _index ; } set { _index = value ; } }

     [ DataMember ] 
     public  string                    PageNumber       {  get {  return  ( Index_ + 1 ).ToString () ;} set {}}

     [ DataMember ] 
     public  Post                      FirstItem        {  get;  set;  }

     [ DataMember ] 
     public  Post                      LastItem         {  get;  set;  }

     [ DataMember ]
     public bool IsLastPage  {  get; set; }

     public List<Post>                 Items            {  get ;  set;  }

     /// <param name="idx">The zero-based index of current page </param>
     public PostPage ( int idx ) 
     {
       _index = idx     ;
     }
    }

}// end name sapce 
