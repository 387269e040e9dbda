/*
 * Describes a paged set of posts and its options. These cover page size, pages per block, filter
 * and sorters, along with existence flags and an entity count. It also holds the list of pages and
 * a separate window of pages. CacheKey turns the paging settings and the filter into one string.
 */
namespace GarreLix.RDB.Data.StackExchange
{
   using System;
   using System.Collections.Generic ;
   using System.Runtime.Serialization   ;

  [Serializable ]
  [ DataContract]
  public class PostSet 
  {

     /// <summary>
     /// The defaults are 15 posts per page and 10 pages per block; both feed into CacheKey.
     /// </summary>
     private   int                    _pageSize             = 15 ;
     private   int                    _pageBlockSize        = 10 ;


     [ DataMember ] public int    PageSize_      { get { return _pageSize               ; } set { _pageSize     = value ; } }
     [ DataMember ] public int    PageBlockSize  { get { return _pageBlockSize          ; } set { _pageBlockSize = value ; } }



     /// <summary>
     /// NameSpace has no DataMember attribute, so data-contract serialization leaves it out, unlike
     /// the names below.
     /// </summary>
     public   string    NameSpace     {  get  ; set  ;  }

     [ DataMember ] public   string    SetKindName  {  get  ;  set  ;  }

     [ DataMember ] public   string    Name          {  get  ;  set  ;  }

     [ DataMember ] public   string    EntityName    {  get  ;  set  ;  }

     private  bool                   _doesSetExist = false  ;

     [ DataMember ] public  bool  
                             DoesSetExist       { get { return _doesSetExist ;}  set { _doesSetExist = value ; }}

     private  bool                   _syncTimeStampFieldExist = false ;

     [ DataMember ] public  bool 
                             HasSyncTimeStampField       { get { return _syncTimeStampFieldExist ;}  set { _syncTimeStampFieldExist = value ; }}


     private long                         _entityCount     =  0 ;


     [ DataMember ]
     public  long                   EntityCount      
     {
         get   {    return   _entityCount  ;     }
         set   {   _entityCount = value ;       }

     }

     [ DataMember ]
     public  string   SetFilter          { get ; set ; }

     [ DataMember ]
     public  List<QToken>           Sorters             { get ; set ; }




     private  List<PostPage>   _pages  ;
     [ DataMember] 
     public List<PostPage>   Pages 
     {
         get   {    return _pages ;  }
         set   {    _pages = value ; }
     }

     private  List<PostPage>    _pagesWindow      ;
     [ DataMember]
     public  List<PostPage>    PagesWindow         
     { 
         get { return   _pagesWindow ;  }
         set { _pagesWindow = value  ;  } 
     }
    
     

     /// <summary>
     /// Sets default names and creates an empty Pages list. PagesWindow and Sorters are left null
     /// until a caller assigns them.
     /// </summary>
     public PostSet()
     {
       NameSpace = "dbo"        ;
       Name      = "Posts Table";
       EntityName = "Post"      ;
       _pages = new List<PostPage>() ;
     }


     /// <summary>
     /// Only page size, block size and filter shape the key; sorters are not part of it. For
     /// example, with the defaults and a null filter the key is "15.10.", and with filter "x" it is
     /// "15.10.x".
     /// </summary>
     public  string CacheKey 
     { 
       get  
       {  return PageSize_ + "." + PageBlockSize + "." + ( SetFilter == null ? "" : SetFilter  ) ; 

       }
     }

  }// end class 
    
}// end name space 
