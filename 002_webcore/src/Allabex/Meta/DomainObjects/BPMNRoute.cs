using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Маршрут, прочитанный из XPDL: заголовок, объекты и связи.
    /// </summary>
    public class BPMNRoute
    {
        public BPMNRouteInfo RouterInfo { get; set; }

        public List<BPMNElement> Elements { get; set; } = new List<BPMNElement>();

        public List<BPMNConnection> Connections { get; set; } = new List<BPMNConnection>();
    }
}
