using System.Collections.Generic;
using System.Linq;
using WombatCommon;
using WombatCommon.Waffle;
using Xunit;

namespace Wombat.Tests
{
	public class ScriptTests : WaffleTest
	{
		[Theory]
		[InlineData("file-format \"a\" {\n\tx: 1 @ 2\n}", 2, "Invalid character '@' on line 2")]
		[InlineData("file-format \"a\" {\n\tx: \"open\n}\n", 2, "Invalid character '\0' on line 2")]
		[InlineData("file-format \"a\" {\n\tx: 1\n\t}}\n", 3, "Expected Identifier, but got CloseBrace instead on line 3")]
		[InlineData("// a comment\nfile-format \"a\" {\n\tx: 1 @ 2\n}", 3, "Invalid character '@' on line 3")]
		public void CompileErrorsGiveTheMessageAndLine(string script, int line, string message)
		{
			Module module;
			string error;
			int errorLine;

			Assert.False(TryCompile(script, out module, out error, out errorLine));
			Assert.Equal(message, error);
			// The line given back is zero-based; the message shows it one-based.
			Assert.Equal(line - 1, errorLine);
		}

		// A function whose error comes from a function it calls.
		const string NestedFunctions = "function inner {\n\tunsigned8[8] too-many\n\twrite unsigned8 1\n}\nfunction outer {\n\tcompressed \"inner\"\n\tunsigned8 b\n\twrite unsigned8 b\n}\n";

		[Fact]
		public void CompiledToAnAssemblyAScriptRunsTheSame()
		{
			const string body = "unsigned8 a\nb: a * 3 + 1\nimage {\n\tformat: \"I8\"\n\twidth: 1\n\theight: 1\n}";
			var data = Bytes(5, 1);
			var plain = RunFormat(body, data);
			Module.CompileToAssemblies = true;
			try
			{
				var assembled = RunFormat(body, data);

				Assert.Null(assembled.Error);
				Assert.Equal(16L, ((SymbolTable)assembled.Table.Get("file-format")).Get("b"));
				Assert.Equal(ReadAll(plain.CodecResults.Single().DataStream), ReadAll(assembled.CodecResults.Single().DataStream));
				Assert.Equal("Cannot find variable \"missing\"", RunFormat("x: missing + 1", data).Error);
				Assert.Equal("inner: Ran out of data!", RunFormat("compressed \"outer\"", data, NestedFunctions).Error);
			}
			finally
			{
				Module.CompileToAssemblies = false;
			}
		}

		[Fact]
		public void DetectionRulesPickTheFirstMatchingFormat()
		{
			var module = Compile(@"
if (file.name like ""*.pic"" and file.size == 3) {
	file-format ""small-pic"" {
		text
	}
}
if (file.name like ""*.pic"") {
	interpret-as ""big-pic"" {
		kind: ""big""
	}
}
if (file.name like ""*.snd"") {
	folder: ""Music""
	interpret-as ""big-pic""
}
if (file.name like ""*.raw"") {
	unsigned8 magic == 7
	text
}
file-format ""big-pic"" {
	unsigned8 magic == 1
	text
}
");
			Assert.Equal("small-pic", Detect(module, "a.pic", Bytes(1, 2, 3)).WUID.m_WUID);
			var big = Detect(module, "b.pic", Bytes(1, 2, 3, 4));
			Assert.Equal("big-pic", big.WUID.m_WUID);
			Assert.Equal("big", big.SubTable.Get("kind"));
			var music = Detect(module, "c.snd", Bytes(1));
			Assert.Equal("big-pic", music.WUID.m_WUID);
			Assert.Equal("Music", music.SymbolTable.Get("folder"));
			Assert.Null(Detect(module, "d.bin", Bytes(1)).WUID);

			// An if body that holds statements becomes a format of its own; its reads run only
			// when it is viewed, where a signature mismatch is the run's error.
			var raw = Detect(module, "e.raw", Bytes(1));
			Assert.StartsWith("__internal__", raw.WUID.m_WUID);
			Assert.Equal("Signature doesn't match!", raw.WUID.m_module.Run(raw, raw.WUID.m_WUID, Module.RunMode.View).Error);
			Assert.Null(big.WUID.m_module.Run(big, "big-pic", Module.RunMode.View).Error);

			var single = Compile("file-format \"only\" {\n\ttext\n}");
			Assert.Equal("only", Detect(single, "f.any", Bytes(1)).WUID.m_WUID);
		}

		[Fact]
		public void ExpressionsFollowPrecedenceAndStringRules()
		{
			var values = Values(@"
a: 1 + 2 * 3
b: (1 + 2) * 3
c: 10 - 4 - 3
d: 1 << 4 | 1 ^ 3 & 2
e: -7 / 2 + 7 % 4
f: 2 == 2 and 3 > 4 or !0
g: 4 >= 4 and 3 <= 2 or 5 != 5
s: ""n="" + 5 + ""\t\x41\""\\""
h: ""Data.BIN"" like ""*.bin""
i: a!=7
", Bytes(0));

			Assert.Equal(7L, values.Get("a"));
			Assert.Equal(9L, values.Get("b"));
			Assert.Equal(3L, values.Get("c"));
			Assert.Equal(19L, values.Get("d"));
			Assert.Equal(0L, values.Get("e"));
			Assert.Equal(1L, values.Get("f"));
			Assert.Equal(0L, values.Get("g"));
			Assert.Equal("n=5\tA\"\\", values.Get("s"));
			Assert.Equal(1L, values.Get("h"));
			Assert.Equal(0L, values.Get("i"));
		}

		[Fact]
		public void ArraysAndTablesIndexAndGrow()
		{
			var values = Values(@"
unsigned8[3] list
grown: [](2)
grown[4] = list[2]
count: grown.length
names: { 1: ""one"", [2, 3]: ""few"", [""*.pic"", ""*.img""]: ""picture"", [""*""]: ""many"" }
one: names[1]
three: names[3]
picture: names[""title.img""]
many: names[40]
word: ""abc""
letter: word[1]
", Bytes(4, 5, 6));

			Assert.Equal(new List<object> { 4L, 5L, 6L }, values.Get("list"));
			Assert.Equal(new List<object> { 0L, 0L, 0L, 0L, 6L }, values.Get("grown"));
			Assert.Equal(5L, values.Get("count"));
			Assert.Equal("one", values.Get("one"));
			Assert.Equal("few", values.Get("three"));
			Assert.Equal("picture", values.Get("picture"));
			Assert.Equal("many", values.Get("many"));
			Assert.Equal("b", values.Get("letter"));
		}

		[Fact]
		public void LoopsRunByCountAndCondition()
		{
			var values = Values(@"
sum: 0
loop (4) : i {
	sum = sum + i
}
top: 0
loop while (top < 3) {
	top = top + 1
}
never: 0
loop while (0) {
	never = 1
}
bottom: 10
loop {
	bottom = bottom + 1
} while (bottom < 5)
total: 0
loop (2) {
	unsigned8 v
	total = total + v
}
", Bytes(3, 4));

			Assert.Equal(6L, values.Get("sum"));
			Assert.Equal(3L, values.Get("top"));
			Assert.Equal(0L, values.Get("never"));
			Assert.Equal(11L, values.Get("bottom"));
			Assert.Equal(7L, values.Get("total"));
		}

		[Fact]
		public void SeeksBlobsAndOtherFilesMoveTheStream()
		{
			Open("other.bin", Bytes(10, 11, 12, 13));
			var values = Values(@"
at 3:
unsigned8 fourth
at 0 {
	unsigned8 first
}
unsigned8 fifth
here: file.position
data-blob [2] at 1 blob {
	at 1:
	unsigned8 third
}
from ""other.bin"" at 2 {
	unsigned8 borrowed
}
unsigned8 after
has: exists(""OTHER.BIN"")
hasnt: exists(""missing.bin"")
", Bytes(1, 2, 3, 4, 5, 6));

			Assert.Equal(4L, values.Get("fourth"));
			Assert.Equal(1L, values.Get("first"));
			Assert.Equal(5L, values.Get("fifth"));
			Assert.Equal(5L, values.Get("here"));
			Assert.Equal(3L, ((SymbolTable)values.Get("blob")).Get("third"));
			Assert.Equal(12L, values.Get("borrowed"));
			Assert.Equal(4L, values.Get("after"));
			Assert.Equal(1L, values.Get("has"));
			Assert.Equal(0L, values.Get("hasnt"));
		}

		[Fact]
		public void FunctionsDecodeTheStreamForCompressedAndEncrypted()
		{
			var module = Compile(@"
function expand {
	unsigned8 n
	fill (amount: n, value: 0x2A)
	write unsigned8 1
	write unsigned16 0x0302
	copy (from: 1, length: 4)
	write at 0 unsigned8 9
}
function invert {
	loop (file.remaining-bytes) {
		unsigned8 b
		write unsigned8 b ^ 0xFF
	}
}
file-format ""t"" {
	encrypted [2] ""invert"" {
		unsigned8 a
		unsigned8 b
	}
	unsigned8 c
	unsigned8 d
	compressed ""expand""
	unsigned8[9] expanded
}
");
			var viewable = Detect(module, "in.bin", Bytes(0xF0, 0x0F, 7, 1, 3));
			var run = module.Run(viewable, "t", Module.RunMode.View);
			Assert.Null(run.Error);
			var values = (SymbolTable)run.Table.Get("file-format");

			Assert.Equal(0x0FL, values.Get("a"));
			Assert.Equal(0xF0L, values.Get("b"));
			Assert.Equal(7L, values.Get("c"));
			Assert.Equal(1L, values.Get("d"));
			Assert.Equal(new List<object> { 9L, 0x2AL, 0x2AL, 1L, 2L, 3L, 0x2AL, 0x2AL, 1L }, values.Get("expanded"));
		}

		[Theory]
		[InlineData("x: missing + 1", "Cannot find variable \"missing\"")]
		[InlineData("x: 1 + \"a\"", "Operator + cannot be used on types Int64 and String")]
		[InlineData("unsigned8 m == 7", "Signature doesn't match!")]
		[InlineData("fixed-string(1) m == \"A\"", "Signature doesn't match!")]
		[InlineData("unsigned8[2] m\nunsigned8 past", "Ran out of data!")]
		[InlineData("compressed \"outer\"", "inner: Ran out of data!", NestedFunctions)]
		public void RuntimeErrorsBecomeTheRunsError(string body, string error, string functions = "")
		{
			Assert.Equal(error, RunFormat(body, Bytes(1, 2), functions).Error);
		}
	}
}
