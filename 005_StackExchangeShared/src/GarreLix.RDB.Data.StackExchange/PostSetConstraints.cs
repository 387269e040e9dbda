/*
 * Bundles four foreign-key filters on posts (post type, last editor, owner, parent) and an item
 * count. CacheKey joins the filters' own keys into one string. IsTheSameAs compares two instances
 * by their key values.
 */
namespace GarreLix.RDB.Data.StackExchange
{
   using System;
   using System.ComponentModel.DataAnnotations;
   using System.Runtime.Serialization ;

   [Serializable]
   [ DataContract ]
   public  class  PostSetConstraints
   {
     private
      string                _cacheKey;

     public   
      string                CacheKey
      { 
         get
         {
             // The key is built on the first read and cached, so later changes to the wraps do not
             // change it. Each null wrap adds an empty part, so four null wraps give "____".
             if ( this._cacheKey == null ) 
             {  this._cacheKey = ( PostTypeIdWrap == null ? "" : PostTypeIdWrap.CacheKey ) + "_" 
                                + ( LastEditorUserIdWrap == null ? "" : LastEditorUserIdWrap.CacheKey ) + "_"
                                + ( OwnerUserIdWrap == null ? "" : OwnerUserIdWrap.CacheKey ) + "_" 
                                + ( ParentIdWrap == null ? "" : ParentIdWrap.CacheKey ) + "_" ;
             }
             return _cacheKey;
         }
      }

      [ DataMember ]
      public  ForeignKeyData<byte>
             PostTypeIdWrap     {  get ; set ;  }

      [ DataMember ]
      public  ForeignKeyData<int?>
             LastEditorUserIdWrap      {  get ; set ;  }

      [ DataMember ]
      public  ForeignKeyData<int?>
             OwnerUserIdWrap     {  get ; set ;  }

      [ DataMember ]
      public  ForeignKeyData<int?>
             ParentIdWrap      {  get ; set ;  }

      [ DataMember ]
      public  int
             ItemCount     {  get ; set ;  }

      /// <summary>
      /// Returns true only when all four KeyValue pairs compare equal with ==. ItemCount is not
      /// compared. Every wrap on both objects must be non-null, or dereferencing KeyValue throws.
      /// </summary>
      public bool IsTheSameAs ( PostSetConstraints constraints ) 
      {

            if (      PostTypeIdWrap.KeyValue == constraints.PostTypeIdWrap.KeyValue 
                 && LastEditorUserIdWrap.KeyValue == constraints.LastEditorUserIdWrap.KeyValue 
                 && OwnerUserIdWrap.KeyValue == constraints.OwnerUserIdWrap.KeyValue 
                 && ParentIdWrap.KeyValue == constraints.ParentIdWrap.KeyValue 
               )   
                return  true ;
            return false ;

      }

   }// end class 

}// end name space 
