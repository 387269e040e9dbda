/*
 * Update result shape: a settable status code plus a read-only entity description.
 */
using System;
using System.ServiceModel;

namespace GarreLix.RDB.Data.StackExchange
{
    public interface IUpdateResult
    {
        Int32 OpStatus { get; set; }
        String EntityInfo { get; }
    }

}
