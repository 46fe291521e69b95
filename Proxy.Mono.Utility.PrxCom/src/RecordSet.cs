/*
 * A list of Record objects with no added members.
 */
using System.Collections.Generic;


namespace Proxy.Mono.Utility.PrxCom
{
    public class RecordSet : List<Record>
    {
    }
}
