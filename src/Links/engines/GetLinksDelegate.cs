/*
 * Signature for a routine that pulls link strings out of page HTML.
 */
using HtmlAgilityPack;


namespace Links.engines
{
    public delegate string[] GetLinksDelegate(string html);
}
