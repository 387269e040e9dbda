/*
 * Describes a site message: its numeric ID, sending user, date, subject and body, all settable.
 */
using System;
using System.Xml.Serialization;

namespace GarreLix.Resources.Shared
{
    public interface ISiteMessage
    {
        long MsgID { get; set; }
        SiteUser Sender { get; set; }
        DateTime Date { get; set; }
        string Subject { get; set; }
        string Message { get; set; }
    }
}
