/*
 * Checks the NORTAZAJson reader and writer: ParseObject turns a JSON object into data that
 * GetNumber, GetBool and GetString query, and Quote must give text that parses back to the same
 * string. Missing keys read as 0, false or empty, and a null value reads as an empty string.
 */
using System;
using Xunit;

// The plug-ins' state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORTAZA.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ReadsNumbersBooleansStringsAndMissingKeys()
        {
            // Nested arrays and objects, an exponent and escaped characters sit beside the keys
            // being read, so values the test never asks for must still parse.
            var data = NORTAZAJson.ParseObject("{\"ts\": 1765000000.25, \"list\": [1, {}, []], \"e\": -2.5e2, \"percent\": 41, \"active\": true, \"off\": false, \"name\": \"a \\\"b\\\"\\\\c\\u00e9\", \"n\": null}");
            Assert.Equal(1765000000.25, NORTAZAJson.GetNumber(data, "ts"));
            Assert.Equal(41, NORTAZAJson.GetNumber(data, "percent"));
            Assert.Equal(-250, NORTAZAJson.GetNumber(data, "e"));
            Assert.Equal(0, NORTAZAJson.GetNumber(data, "missing"));
            Assert.True(NORTAZAJson.GetBool(data, "active"));
            Assert.False(NORTAZAJson.GetBool(data, "off"));
            Assert.False(NORTAZAJson.GetBool(data, "missing"));
            Assert.Equal("a \"b\"\\cé", NORTAZAJson.GetString(data, "name"));
            Assert.Equal("", NORTAZAJson.GetString(data, "missing"));
            Assert.Equal("", NORTAZAJson.GetString(data, "n"));
            // Round trip: the quoted string is embedded in new JSON text and must read back
            // unchanged.
            Assert.Equal("a \"b\"\\cé", NORTAZAJson.GetString(NORTAZAJson.ParseObject("{\"q\": " + NORTAZAJson.Quote("a \"b\"\\cé") + "}"), "q"));
        }

        [Fact]
        public void BrokenTextThrows()
        {
            // A cut-off value, an unclosed string, text after the object and a top-level array
            // must all be rejected.
            Assert.ThrowsAny<Exception>(() => NORTAZAJson.ParseObject("{\"asset_dir\": "));
            Assert.ThrowsAny<Exception>(() => NORTAZAJson.ParseObject("{\"name\": \"Fab}"));
            Assert.ThrowsAny<Exception>(() => NORTAZAJson.ParseObject("{\"a\": 1} x"));
            Assert.ThrowsAny<Exception>(() => NORTAZAJson.ParseObject("[1, 2]"));
        }
    }
}
