// Stand-in for the Rosreestr Online reference site ("Справочная информация по объектам недвижимости в режиме
// online") that web_core's ROI data loader reads, under /roi. It knows a few objects of its own and finds them by
// cadastral number or by address parts; it never asks for a captcha.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace StandInServer
{
    public static class RosreestrOnline
    {
        public const string BASE_PATH = "/roi";

        private sealed record RealtyObject(string CadNum, string ObjType, string RegionOkato, string NPunktOkato, string Street, string House,
            string Apartment, string Address, decimal Area, decimal CadCost, string Status);

        private static readonly RealtyObject[] m_objects =
        {
            new("61:44:0050706:58", "Помещение", "60000000000", "60401000000", "Садовая", "10", "5",
                "Ростовская обл, г Ростов-на-Дону, ул Садовая, д 10, кв 5", 54.3m, 3250000m, "Ранее учтенный"),
            new("61:44:0050706:59", "Здание", "60000000000", "60401000000", "Садовая", "12", null,
                "Ростовская обл, г Ростов-на-Дону, ул Садовая, д 12", 812m, 41700000m, "Учтенный"),
            new("61:44:0050706:60", "Земельный участок", "60000000000", "60401000000", "Садовая", "14", null,
                "Ростовская обл, г Ростов-на-Дону, ул Садовая, з/у 14", 1200m, 9800000m, "Учтенный"),
            new("61:02:0600010:1234", "Здание", "60000000000", "60202501000", "Платова", "3", null,
                "Ростовская обл, Аксайский р-н, г Аксай, ул Платова, д 3", 245.6m, 5100000m, "Учтенный")
        };

        public static void MapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet(BASE_PATH + "/objects", (Func<HttpRequest, IResult>)Find);
        }

        /// <summary>
        /// Objects by cadNum, or by regionOkato, npunktOkato, street, house and apartment (each when given).
        /// </summary>
        private static IResult Find(HttpRequest request)
        {
            string Get(string name) => string.IsNullOrWhiteSpace(request.Query[name]) ? null : request.Query[name].ToString().Trim();

            var cadNum = Get("cadNum");
            var found = cadNum != null
                ? m_objects.Where(o => o.CadNum == cadNum)
                : m_objects.Where(o => Matches(o.RegionOkato, Get("regionOkato")) && Matches(o.NPunktOkato, Get("npunktOkato"))
                                       && Matches(o.Street, Get("street")) && Matches(o.House, Get("house")) && Matches(o.Apartment, Get("apartment")));
            if (cadNum == null && new[] { "regionOkato", "npunktOkato", "street", "house" }.All(name => Get(name) == null))
            {
                return Results.Json(new { message = "Не заданы условия поиска." }, statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new
            {
                objects = found.Select(o => new { o.CadNum, o.ObjType, o.Address, o.Area, o.CadCost, o.Status })
            });
        }

        private static bool Matches(string value, string wanted)
        {
            return wanted == null || string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
