/*
 * Contract for listing POS entries, either as a raw response or as a plain list, and for creating
 * one by name.
 */
using System.Collections.Generic;
using Clients.ZendeNix.Models;
using RestSharp;

namespace Clients.ZendeNix.Pos
{
    public interface IPosClient
    {
        List<PosData> GetPosList();
        RestResponse<List<PosData>> GetPos();
        PosData CreatePost(string posName);
    }
}
