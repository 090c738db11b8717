/*
 * Declares a class with only an empty constructor.
 */
using HtmlAgilityPack;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace SiteSpider
{
    class Blekko
    {
        public Blekko()
        {

        }
    }
}
