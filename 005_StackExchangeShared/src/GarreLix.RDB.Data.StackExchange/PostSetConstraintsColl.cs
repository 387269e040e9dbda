/*
 * Carries an array of PostSetConstraints together with a total count and a next-page identifier
 * string, all as data-contract members.
 */
namespace GarreLix.RDB.Data.StackExchange
{
   using System;
   using System.ComponentModel.DataAnnotations;
   using System.Runtime.Serialization ;

   [Serializable]
   [ DataContract ]
   public  class  PostSetConstraintsColl
   {
    
      [ DataMember ]
      public  long
             AllCounts         {  get ; set ;  }
    
      [ DataMember ]
      public  string
             NextPageId         {  get ; set ;  }
    
      /// <summary>
      /// The entries themselves; AllCounts is stored separately from the array's length.
      /// </summary>
      [ DataMember ]
      public  PostSetConstraints[]
             AvailableOnes         {  get ; set ;  }
   
   }// end class 

}// end name space 
