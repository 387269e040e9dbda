/*
 * Groups an array of PostPage objects with totals for the whole set: entity count, page count and
 * a block count, plus a last-block flag. Every property is a data-contract member, so a caller
 * gets one block of pages and the overall counts in a single object.
 */
namespace GarreLix.RDB.Data.StackExchange
{
   using System;

   using System.Runtime.Serialization  ;

   [Serializable  ]
   [ DataContract ]
   public  class  PostPageBlock
   {

      /// <summary>
      /// The entity and page totals are long, so they can exceed the int range; only the block
      /// count is an int.
      /// </summary>
      private  long  _totalEntities     ;
      private  long  _totalPages        ;
      private  int   _blockCount        ;


      [ DataMember  ]
      public   long   TotalEntities { get {return _totalEntities;} set { _totalEntities = value; }}
      [ DataMember  ]
      public   long   TotalPages    { get {return _totalPages   ;} set { _totalPages    = value; }}
      [ DataMember  ]
      public   int    BlockCount    { get {return _blockCount   ;} set { _blockCount    = value; }}

      [ DataMember  ]
      public   bool   IsLastBlock  {  get;  set;  }


      /// <summary>
      /// The returned Page format :  
      ///       [page_1][page_2][page_3][page_4][page_5][page_6][page_7][page_8][page_9][page_10]
      /// </summary>
      [ DataMember  ]
      public PostPage[]    Pages   {  get;  set;  }


   }// end class 
}// end name space 
