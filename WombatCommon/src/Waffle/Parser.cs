/*
 * Turns a Waffle source file into a ParseTree by recursive descent over tokens from a Lexer.
 * Compile creates the lexer and calls ParseTopLevel, which reads file-format, function, log, if
 * and variable statements. Block bodies go through ParseBlock and ParseInner, and every operand
 * sequence goes through ParseExpression, which uses ParseArray and ParseTable for literals. All
 * methods share the one m_lexer cursor and add nodes and WUIDContainer entries to the shared
 * m_parseTree. A WaffleCompileErrorBase raised while parsing is caught in Compile and recorded in
 * the error properties; on success Compile moves if bodies that hold more than declarations and
 * MarkWUIDs into their own internally named format blocks.
 */
using System;
using System.Linq;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
	/// <summary>
	/// Holds per-compile state: m_lexer is created by Compile and read by every Parse method, and
	/// m_parseTree collects root nodes and the WUIDContainer list as statements are parsed.
	/// m_parseTree is built once with the instance and never reset, so a second Compile on the same
	/// Parser appends to the same tree.
	/// </summary>
	class Parser
	{
		/// <summary>
		/// Set only by Compile's catch, and stays true afterwards.
		/// </summary>
		private bool m_hasError = false;
		public bool HasError { get { return m_hasError; } }
		private ParseTree m_parseTree = new ParseTree();
		private Lexer m_lexer = null;

		/// <summary>
		/// Static, so the counter is shared by all Parser instances and keeps rising across Compile
		/// calls; each hoisted if body takes the current value for its __internal__ name, giving
		/// __internal__0, then __internal__1, and so on.
		/// </summary>
		private static int m_autoWUID = 0;

		/// <summary>
		/// Filled from the caught exception's Line when Compile fails; otherwise 0 and null.
		/// </summary>
		private int m_errorLine = 0;
		private string m_errorMessage = null;
		public int ErrorLine { get { return m_errorLine; } }
		public string ErrorMessage { get { return m_errorMessage; } }

		/// <summary>
		/// Consumes exactly one token whatever its type, so on a mismatch the offending token is
		/// already gone when the exception is thrown; the exception carries both the expected type
		/// and the token actually seen.
		/// </summary>
		private Lexer.Token GetOrThrow(Lexer.TokenType tokenType)
		{
			var token = m_lexer.LexNext();
			if (token.TokenType != tokenType)
				throw new ParserUnexpectedTokenException(tokenType, token);

			return token;
		}

		/// <summary>
		/// Reads statements until EndOfFile. Identifiers pick a keyword form or fall back to a
		/// variable statement, if tokens get the detection rewrite below, and EndOfLine tokens are
		/// skipped. Any other token type leaves the loop and reaches the final throw, which reports
		/// Identifier as the expected type.
		/// </summary>
		private void ParseTopLevel()
		{
			Lexer.Token token = null;
			for (; ; )
			{
				token = m_lexer.LexNext();
				if (token.TokenType == Lexer.TokenType.EndOfFile)
					return;
				else if (token.TokenType == Lexer.TokenType.Identifier)
				{
					var tokenString = (string)token.TokenData;
					switch (tokenString)
					{
						case "file-format":
							{
								// The name is an expression but must resolve to a string at
								// compile time; its container is added to m_WUIDs before the block
								// is parsed, so it precedes any file-format nested inside.
								var nameExpression = ParseExpression();
								m_lexer.IgnoreAllNewlines();
								var wuidContainer = new WUIDContainer(nameExpression.CompileTimeResolveToString());
								m_parseTree.m_WUIDs.Add(wuidContainer);
								var block = ParseBlock("file-format");
								block.WUIDContainer = wuidContainer;
								// A format block that is, or contains, a file node is flagged as
								// an archive.
								if (block.IsOrHas(typeof(ParseTreeNodeFile)))
									block.WUIDContainer.IsArchive = true;
								m_parseTree.m_rootNode.AddNode(block);
								break;
							}
						case "function":
							{
								// The function name serves both as the node's name and as the WUID
								// of a container marked IsFunction; unlike file-format, that
								// container is registered only after the body has parsed.
								token = GetOrThrow(Lexer.TokenType.Identifier);
								var node = new ParseTreeNodeFunction((string)token.TokenData);
								m_lexer.IgnoreAllNewlines();
								node.BlockNode = ParseBlock();
								m_parseTree.m_rootNode.AddNode(node);

								var wuidContainer = new WUIDContainer((string)token.TokenData);
								wuidContainer.IsFunction = true;
								m_parseTree.m_WUIDs.Add(wuidContainer);

								break;
							}
						case "log":
							{
								var node = new ParseTreeNodeLog();
								node.ExpressionNode = ParseExpression();
								m_parseTree.m_rootNode.AddNode(node);
								break;
							}
						default:
							{
								// Any other identifier must begin a declaration, an assignment or
								// a member assignment; ParseVariable throws otherwise.
								m_parseTree.m_rootNode.AddNode(ParseVariable((string)token.TokenData));
								break;
							}
					}
				}
				else if (token.TokenType == Lexer.TokenType.If)
				{
					// The If token was already consumed by LexNext, so ParseIf starts at the
					// opening bracket.
					var node = ParseIf();
					// Moves only the first true-branch block that carries a WUIDContainer out to
					// the root, leaving a MarkWUID with the same WUID in its slot. The moved block
					// is appended to the root before the if node itself, so the root reads [...,
					// block, if].
					for (int i = 0; i < node.TrueNode.Nodes.Count; i++)
					{
						if (node.TrueNode.Nodes[i] is ParseTreeNodeBlock && (node.TrueNode.Nodes[i] as ParseTreeNodeBlock).WUIDContainer != null)
						{
							var markWuid = new ParseTreeNodeMarkWUID();
							markWuid.NameNode = new ParseTreeNodeString(((node.TrueNode.Nodes[i] as ParseTreeNodeBlock).WUIDContainer).m_WUID);
							markWuid.OverrideSymbolNode = null;
							m_parseTree.m_rootNode.m_nodes.Add(node.TrueNode.Nodes[i]);
							node.TrueNode.m_nodes.RemoveAt(i);
							node.TrueNode.m_nodes.Insert(i, markWuid);
							break;
						}
					}

					// The condition becomes (original) and (mode == FindWUID), so top-level ifs
					// only fire when detecting. The original expression is nested as one operand
					// so its own operators stay grouped.
					var oldExpression = (node.ExpressionNode as ParseTreeNodeExpression);
					var newExpression = new ParseTreeNodeExpression();
					node.ExpressionNode = newExpression;
					newExpression.AddNode(oldExpression);
					var op1 = new ParseTreeNodeOperator("and");
					newExpression.AddNode(op1);
					var modeExpression = new ParseTreeNodeExpression();
					modeExpression.AddNode(new ParseTreeNodeGetMode());
					modeExpression.AddNode(new ParseTreeNodeOperator("=="));
					modeExpression.AddNode(new ParseTreeNodeNumber((long)Module.RunMode.FindWUID));
					newExpression.AddNode(modeExpression);

					m_parseTree.m_rootNode.AddNode(node);
				}
				else if (token.TokenType != Lexer.TokenType.EndOfLine)
					break;
			}

			throw new ParserUnexpectedTokenException(Lexer.TokenType.Identifier, token);
		}

		/// <summary>
		/// Parses statements into one block until EndOfFile or a token type with no case here, such
		/// as CloseBrace. That token is only peeked, so ParseBlock or the interpret case can
		/// consume the closing brace. Identifier tokens are consumed before the keyword switch, so
		/// each case starts at the token after the keyword.
		/// </summary>
		private ParseTreeNodeBlock ParseInner(string name = null)
		{
			var nodesBlock = new ParseTreeNodeBlock(name);

			for (;;)
			{
				var token = m_lexer.Peek();
				switch (token.TokenType)
				{
					case Lexer.TokenType.EndOfFile:
						return nodesBlock;
					case Lexer.TokenType.Identifier:
						{
							m_lexer.LexNext();
							var tokenString = (string)token.TokenData;
							switch (tokenString)
							{
								// Syntax: interpret-as "name", optionally followed by a brace
								// block that is parsed under the name wuid-subtable; without a
								// block, OverrideSymbolNode stays null.
								case "interpret-as":
									{
										var node = new ParseTreeNodeMarkWUID();
										string newName = (string)GetOrThrow(Lexer.TokenType.String).TokenData;
										node.NameNode = new ParseTreeNodeString(newName);
										m_lexer.IgnoreAllNewlines();
										if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenBrace)
										{
											node.OverrideSymbolNode = ParseBlock("wuid-subtable");
										}
										else
										{
											node.OverrideSymbolNode = null;
										}
										nodesBlock.AddNode(node);
										break;
									}
								// Same handling as at top level, but the block is nested in the
								// current block instead of the root.
								case "file-format":
									{
										var nameExpression = ParseExpression();
										m_lexer.IgnoreAllNewlines();
										var wuidContainer = new WUIDContainer(nameExpression.CompileTimeResolveToString());
										m_parseTree.m_WUIDs.Add(wuidContainer);
										var block = ParseBlock("file-format");
										block.WUIDContainer = wuidContainer;
										if (block.IsOrHas(typeof(ParseTreeNodeFile)))
											block.WUIDContainer.IsArchive = true;
										nodesBlock.AddNode(block);
										break;
									}
								// Three forms: loop { ... } while (cond) gives WhileBottom, loop
								// while (cond) { ... } gives WhileTop, and loop (expr) { ... }
								// gives OnceExpression. Any bracketed condition may be followed by
								// : label, which is stored as VariableNode.
								case "loop":
									{
										var mode = ParseTreeNode.LoopMode.OnceExpression;
										var node = default(ParseTreeNodeLoop);
										m_lexer.IgnoreAllNewlines();
										if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenBrace)
										{
											mode = ParseTreeNode.LoopMode.WhileBottom;
											node = new ParseTreeNodeLoop(mode);
										}
										else
										{
											if ((string)m_lexer.Peek().TokenData == "while")
											{
												mode = ParseTreeNode.LoopMode.WhileTop;
												m_lexer.LexNext();
											}
											GetOrThrow(Lexer.TokenType.OpenBracket);
											node = new ParseTreeNodeLoop(mode);
											node.ExpressionNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseBracket);
											if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
											{
												m_lexer.LexNext();
												var dataLabel = GetOrThrow(Lexer.TokenType.Identifier);
												node.VariableNode = new ParseTreeNodeString((string)dataLabel.TokenData);
											}
										}

										m_lexer.IgnoreAllNewlines();
										node.BlockNode = ParseBlock();
										// In the bottom-test form the condition comes after the
										// body and is required; anything other than while at that
										// point throws.
										if (mode == ParseTreeNode.LoopMode.WhileBottom)
										{
											if ((string)m_lexer.Peek().TokenData == "while")
											{
												m_lexer.LexNext();
												GetOrThrow(Lexer.TokenType.OpenBracket);
												node.ExpressionNode = ParseExpression();
												GetOrThrow(Lexer.TokenType.CloseBracket);
												if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
												{
													m_lexer.LexNext();
													var dataLabel = GetOrThrow(Lexer.TokenType.Identifier);
													node.VariableNode = new ParseTreeNodeString((string)dataLabel.TokenData);
												}
											}
											else
											{
												throw new ParserUnexpectedTokenException(Lexer.TokenType.While, m_lexer.Peek());
											}
										}

										nodesBlock.AddNode(node);
										break;
									}
								// compressed [size] name { ... } yields a RunFunction node with a
								// block. Without the [size] part only the name expression is read,
								// and BlockNode stays unset.
								case "compressed":
								case "encrypted":
									{
										var node = new ParseTreeNodeRunFunction(m_parseTree);
										bool hasBlock = false;

										if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
										{
											GetOrThrow(Lexer.TokenType.OpenSquareBracket);
											node.SizeNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseSquareBracket);
											hasBlock = true;
										}

										node.NameNode = ParseExpression();
										if (hasBlock == true)
										{
											m_lexer.IgnoreAllNewlines();
											node.BlockNode = ParseBlock();
										}

										nodesBlock.AddNode(node);
										break;
									}
								case "skip-if":
									{
										var node = new ParseTreeNodeSkipIf();
										node.ConditionNode = ParseExpression();
										nodesBlock.AddNode(node);
										break;
									}
								case "log":
									{
										var node = new ParseTreeNodeLog();
										node.ExpressionNode = ParseExpression();
										nodesBlock.AddNode(node);
										break;
									}
								// file [expr] { ... } gives OnceExpression, file while (cond) {
								// ... } gives WhileTop, and file { ... } while (cond) gives
								// WhileBottom. Only the first two accept a : label; the
								// bottom-test form reads its condition after the body and throws
								// if while is missing.
								case "file":
									{
										var mode = ParseTreeNode.LoopMode.WhileBottom;

										if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
										{
											mode = ParseTreeNode.LoopMode.OnceExpression;
										}
										else if ((string)m_lexer.Peek().TokenData == "while")
										{
											mode = ParseTreeNode.LoopMode.WhileTop;
											m_lexer.LexNext();
										}

										var node = new ParseTreeNodeFile(mode);

										if (mode == ParseTreeNode.LoopMode.OnceExpression)
										{
											GetOrThrow(Lexer.TokenType.OpenSquareBracket);
											node.ExpressionNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseSquareBracket);
											if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
											{
												m_lexer.LexNext();
												var dataLabel = GetOrThrow(Lexer.TokenType.Identifier);
												node.VariableNode = new ParseTreeNodeString((string)dataLabel.TokenData);
											}
										}
										else if (mode == ParseTreeNode.LoopMode.WhileTop)
										{
											GetOrThrow(Lexer.TokenType.OpenBracket);
											node.ExpressionNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseBracket);
											if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
											{
												m_lexer.LexNext();
												var dataLabel = GetOrThrow(Lexer.TokenType.Identifier);
												node.VariableNode = new ParseTreeNodeString((string)dataLabel.TokenData);
											}
										}

										m_lexer.IgnoreAllNewlines();
										node.BlockNode = ParseBlock();
										if (mode == ParseTreeNode.LoopMode.WhileBottom)
										{
											if ((string)m_lexer.Peek().TokenData != "while")
												throw new ParserUnexpectedTokenException(Lexer.TokenType.While, m_lexer.Peek());
											m_lexer.LexNext();
											GetOrThrow(Lexer.TokenType.OpenBracket);
											node.ExpressionNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseBracket);
										}

										nodesBlock.AddNode(node);
										break;
									}
								// Optional parts must come in this order: [size], then at expr,
								// then a name identifier, then the block. If size or at is
								// present, the block is wrapped in a RestrictDatasource node;
								// otherwise the bare block is added, named by the identifier or by
								// the empty string.
								case "data-blob":
									{
										var node = m_lexer.Peek();
										string blobName = "";
										ParseTreeNodeRestrictDatasource restricter = null;

										if (node.TokenType == Lexer.TokenType.OpenSquareBracket)
										{
											m_lexer.LexNext();
											if (restricter == null)
												restricter = new ParseTreeNodeRestrictDatasource();
											restricter.SizeNode = ParseExpression();
											GetOrThrow(Lexer.TokenType.CloseSquareBracket);
											node = m_lexer.Peek();
										}
										if (node.TokenType == Lexer.TokenType.Identifier && (string)node.TokenData == "at")
										{
											m_lexer.LexNext();
											if (restricter == null)
												restricter = new ParseTreeNodeRestrictDatasource();
											restricter.AtNode = ParseExpression();
											node = m_lexer.Peek();
										}
										if (node.TokenType == Lexer.TokenType.Identifier)
										{
											m_lexer.LexNext();
											blobName = (string)node.TokenData;
										}

										m_lexer.IgnoreAllNewlines();
										ParseTreeNode result = ParseBlock(blobName);
										if (restricter != null) {
											restricter.BlockNode = result;
											result = restricter;
										}
										nodesBlock.AddNode(result);

										break;
									}
								// at expr: sets a location with no block, leaving BlockNode unset,
								// while at expr { ... } scopes the block to that location.
								// Newlines between the expression and the colon or brace are
								// skipped.
								case "at":
									{
										var node = new ParseTreeNodeAt();
										node.LocationNode = ParseExpression();
										m_lexer.IgnoreAllNewlines();
										if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
										{
											m_lexer.LexNext();
										}
										else
										{
											node.BlockNode = ParseBlock();
										}
										nodesBlock.AddNode(node);
										break;
									}
								case "read":
									{
										break;
									}
								// write [at expr] type expr writes a value using a ReadSimple type
								// token. write [at expr] frequency t f d instead reads three
								// consecutive expressions into a WriteFrequency node and ends the
								// case early.
								case "write":
									{
										ParseTreeNode atNode = null;

										if ((string)m_lexer.Peek().TokenData == "at")
										{
											m_lexer.LexNext();
											atNode = ParseExpression();
										}

										if ((string)m_lexer.Peek().TokenData == "frequency")
										{
											m_lexer.LexNext();
											var fnode = new ParseTreeNodeWriteFrequency();
											fnode.TimeNode = ParseExpression();
											fnode.FrequencyNode = ParseExpression();
											fnode.FrequencyDivisorNode = ParseExpression();
											nodesBlock.AddNode(fnode);
											break;
										}

										var node = new ParseTreeNodeWriteSimple((string)GetOrThrow(Lexer.TokenType.ReadSimple).TokenData);
										if (atNode != null)
										{
											node.AtNode = atNode;
										}
										node.ExpressionNode = ParseExpression();
										nodesBlock.AddNode(node);
										break;
									}
								// Fixed two-argument form, fill(name0: expr, name1: expr), and the
								// same for copy. Exactly two named parameters are accepted, and
								// the keyword becomes the node's function name.
								case "fill":
								case "copy":
									{
										var node = new ParseTreeNodeWriteStreamFunc((string)token.TokenData);
										GetOrThrow(Lexer.TokenType.OpenBracket);
										node.Param0Name = (string)GetOrThrow(Lexer.TokenType.Identifier).TokenData;
										GetOrThrow(Lexer.TokenType.Colon);
										node.Param0Node = ParseExpression();
										GetOrThrow(Lexer.TokenType.Comma);
										node.Param1Name = (string)GetOrThrow(Lexer.TokenType.Identifier).TokenData;
										GetOrThrow(Lexer.TokenType.Colon);
										node.Param1Node = ParseExpression();
										GetOrThrow(Lexer.TokenType.CloseBracket);
										nodesBlock.AddNode(node);
										break;
									}
								// from filename [at location] { ... } parses a block attached to
								// an external file expression.
								case "from":
									{
										var node = new ParseTreeNodeExternal();
										node.FilenameNode = ParseExpression();
										if ((string)m_lexer.Peek().TokenData == "at") {
											m_lexer.LexNext ();
											node.LocationNode = ParseExpression();
										}
										m_lexer.IgnoreAllNewlines();
										node.BlockNode = ParseBlock();
										nodesBlock.AddNode(node);
										break;
									}
								default:
									{
										// An identifier known to either codec registry is treated
										// as an interpret statement, unless the next token is :,
										// =, [ or ., which makes it a variable statement. So a
										// variable can share a codec's name when it is declared,
										// assigned or dereferenced.
										bool isInterpret = false;
										if (CodecRegistry.Get((string)token.TokenData) != null || AssemblyCodecRegistry.Has((string)token.TokenData))
										{
											if (m_lexer.Peek().TokenType != Lexer.TokenType.Colon &&
												m_lexer.Peek().TokenType != Lexer.TokenType.AssignTo &&
												m_lexer.Peek().TokenType != Lexer.TokenType.OpenSquareBracket &&
												m_lexer.Peek().TokenType != Lexer.TokenType.Dot)
											{
												isInterpret = true;
											}
										}

										// Both branches build an unnamed block whose first node is
										// Interpret(true) and whose last node is Interpret(false),
										// sharing one string node. With braces, the inner
										// statements sit between the two: codec { s1 s2 } becomes
										// [Interpret(true), s1, s2, Interpret(false)].
										if (isInterpret)
										{
											var interpretNode = new ParseTreeNodeInterpret(false);
											ParseTreeNode resultNode = interpretNode;
											var dataStringNode = new ParseTreeNodeString((string)token.TokenData);
											interpretNode.ValueNode = dataStringNode;

											m_lexer.IgnoreAllNewlines();
											if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenBrace)
											{
												m_lexer.LexNext();
												var block = ParseInner("");
												block.AddNode(interpretNode);
												resultNode = block;
												GetOrThrow(Lexer.TokenType.CloseBrace);

												var interpretAsLabelNode = new ParseTreeNodeInterpret(true);
												interpretAsLabelNode.ValueNode = dataStringNode;
												block.m_nodes.Insert(0, interpretAsLabelNode);
											}
											else
											{
												var block = new ParseTreeNodeBlock("");
												block.AddNode(interpretNode);
												resultNode = block;

												var interpretAsLabelNode = new ParseTreeNodeInterpret(true);
												interpretAsLabelNode.ValueNode = dataStringNode;
												block.m_nodes.Insert(0, interpretAsLabelNode);
											}

											nodesBlock.AddNode(resultNode);
										}
										else
										{
											nodesBlock.AddNode(ParseVariable((string)token.TokenData));
										}

										break;
									}
							}
							break;
						}
					// Syntax: type [count] name [== signature], followed by a required end of
					// line. The type token's text is passed on as the read name.
					case Lexer.TokenType.ReadSimple:
						{
							m_lexer.LexNext();
							ParseTreeNode arrayLength = null;
							if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
							{
								m_lexer.LexNext();
								arrayLength = ParseExpression();
								GetOrThrow(Lexer.TokenType.CloseSquareBracket);
							}
							var nameTok = GetOrThrow(Lexer.TokenType.Identifier);
							var expressionNode = ParseSignature();

							GetOrThrow(Lexer.TokenType.EndOfLine);
							var node = new ParseTreeNodeReadSimple((string)token.TokenData, (string)nameTok.TokenData);
							node.SignatureNode = expressionNode;
							node.ArrayCountNode = arrayLength;
							nodesBlock.AddNode(node);
							break;
						}
					case Lexer.TokenType.ReadComplex:
						{
							m_lexer.LexNext();
							ParseTreeNode arrayLength = null;
							ParseTreeNode amountNode = null;

							// pascal-string(T) requires T to name a DataStreamBase read method;
							// the length is then read by a ReadSimple node with no variable name.
							// Other complex reads take a bracketed amount expression through
							// ParseSubscript.
							if ((string)token.TokenData == "pascal-string")
							{
								GetOrThrow(Lexer.TokenType.OpenBracket);
								var lengthType = m_lexer.LexNext();
								if (DataStreamBase.GetReadMethod((string)lengthType.TokenData) == null)
									throw new ParserUnexpectedTokenException(Lexer.TokenType.ReadSimple, lengthType);
								amountNode = new ParseTreeNodeReadSimple((string)(lengthType.TokenData), null);
								GetOrThrow(Lexer.TokenType.CloseBracket);
							}
							else
							{
								amountNode = ParseSubscript();
							}

							var nameTok = GetOrThrow(Lexer.TokenType.Identifier);
							var expressionNode = ParseSignature();
							GetOrThrow(Lexer.TokenType.EndOfLine);
							var node = new ParseTreeNodeReadComplex((string)token.TokenData, (string)nameTok.TokenData);
							node.AmountNode = amountNode;
							node.SignatureNode = expressionNode;
							node.ArrayCountNode = arrayLength;
							nodesBlock.AddNode(node);
							break;
						}
					case Lexer.TokenType.If:
						{
							// Consumes If so that ParseIf starts at the bracket, matching the
							// top-level call.
							m_lexer.LexNext();
							nodesBlock.AddNode(ParseIf());
							break;
						}
					case Lexer.TokenType.EndOfLine:
						{
							m_lexer.LexNext();
							break;
						}
					default:
						{
							return nodesBlock;
						}
				}
			}
		}

		/// <summary>
		/// Parses (cond) { ... } with an optional else. An else if recurses, so FalseNode is then a
		/// nested ParseTreeNodeIf instead of a block, and a chain of n else-ifs nests n deep.
		/// Newlines before else are skipped, so else may start its own line.
		/// </summary>
		private ParseTreeNodeIf ParseIf()
		{
			var node = new ParseTreeNodeIf();
			GetOrThrow(Lexer.TokenType.OpenBracket);
			node.ExpressionNode = ParseExpression();
			GetOrThrow(Lexer.TokenType.CloseBracket);
			m_lexer.IgnoreAllNewlines();
			node.TrueNode = ParseBlock();
			m_lexer.IgnoreAllNewlines();
			if (m_lexer.Peek().TokenType == Lexer.TokenType.Else)
			{
				m_lexer.LexNext();
				m_lexer.IgnoreAllNewlines();
				if (m_lexer.Peek().TokenType == Lexer.TokenType.If)
				{
					m_lexer.LexNext();
					node.FalseNode = ParseIf();
				}
				else
				{
					node.FalseNode = ParseBlock();
				}
			}

			return node;
		}

		/// <summary>
		/// Reads an optional == expr after a read's name, where == must arrive as a Math token.
		/// Returns null when the signature is absent.
		/// </summary>
		private ParseTreeNode ParseSignature()
		{
			if (m_lexer.Peek().TokenType == Lexer.TokenType.Math && (string)m_lexer.Peek().TokenData == "==")
			{
				m_lexer.LexNext();
				return ParseExpression();
			}
			return null;
		}

		/// <summary>
		/// Handles name: expr (declaration), name = expr (assignment) and chained member assignment
		/// such as a.b[i] = v. The chain builds GetVariable(a) -&gt; Dereference("b") -&gt;
		/// AssignDereference(subscript i, value v): every . or [ ] step except the last becomes a
		/// Dereference nested in the previous one, and the last step becomes the AssignDereference.
		/// A chain without a trailing = throws, and every form must end with EndOfLine.
		/// </summary>
		private ParseTreeNode ParseVariable(string name)
		{
			var ret = default(ParseTreeNode);

			if (m_lexer.Peek().TokenType == Lexer.TokenType.Colon)
			{
				var node = new ParseTreeNodeDeclare(name);

				m_lexer.LexNext();
				node.ExpressionNode = ParseExpression();
				ret = node;
			}
			else if (m_lexer.Peek().TokenType == Lexer.TokenType.AssignTo)
			{
				var node = new ParseTreeNodeAssign(name);

				m_lexer.LexNext();
				node.ExpressionNode = ParseExpression();
				ret = node;
			}
			else if (m_lexer.Peek().TokenType == Lexer.TokenType.Dot || m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
			{
				var rootNode = new ParseTreeNodeGetVariable(name);
				ParseTreeNode focusNode = rootNode;
				while (m_lexer.Peek().TokenType == Lexer.TokenType.Dot || m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
				{
					// A dot member becomes a string-constant subscript, while a bracket subscript
					// is a full expression.
					var subscriptNode = new ParseTreeNodeExpression();

					if (m_lexer.Peek().TokenType == Lexer.TokenType.Dot)
					{
						m_lexer.LexNext();

						var stringConstNode = new ParseTreeNodeString((string)GetOrThrow(Lexer.TokenType.Identifier).TokenData);
						subscriptNode.m_nodes.Add(stringConstNode);
					}
					else
					{
						m_lexer.LexNext();

						subscriptNode = ParseExpression();
						GetOrThrow(Lexer.TokenType.CloseSquareBracket);

					}

					if (m_lexer.Peek().TokenType != Lexer.TokenType.Dot && m_lexer.Peek().TokenType != Lexer.TokenType.OpenSquareBracket)
					{
						var assignDerefNode = new ParseTreeNodeAssignDereference();
						GetOrThrow(Lexer.TokenType.AssignTo);
						assignDerefNode.ValueToAssignNode = ParseExpression();
						assignDerefNode.SubscriptNode = subscriptNode;
						focusNode.m_nodes.Add(assignDerefNode);
						ret = rootNode;
					}
					else
					{
						var derefNode = new ParseTreeNodeDereference();
						derefNode.AddNode(subscriptNode);
						focusNode.m_nodes.Add(derefNode);
						focusNode = derefNode;
					}
				}
			}
			else
			{
				// A bare name followed by none of :, =, . or [ is rejected, with Colon reported as
				// the expected token.
				throw new ParserUnexpectedTokenException(Lexer.TokenType.Colon, m_lexer.Peek());
			}

			GetOrThrow(Lexer.TokenType.EndOfLine);

			return ret;
		}

		/// <summary>
		/// Reads (expr) and returns only the inner expression.
		/// </summary>
		private ParseTreeNode ParseSubscript()
		{
			GetOrThrow(Lexer.TokenType.OpenBracket);
			var exp = ParseExpression();
			GetOrThrow(Lexer.TokenType.CloseBracket);

			return exp;
		}

		/// <summary>
		/// State machine: lastWasVariable false means an operand is expected, true means an
		/// operator. Unary ! and - leave the state unchanged, so they can stack before an operand.
		/// Newlines in operand position are skipped, which lets an expression continue on the next
		/// line after an operator. In operator position any non-Math token ends the expression
		/// without being consumed, which is how callers find their closing bracket, colon or comma.
		/// </summary>
		private ParseTreeNodeExpression ParseExpression()
		{
			var expr = new ParseTreeNodeExpression();
			bool lastWasVariable = false;
			for (;;)
			{
				var token = m_lexer.Peek();
				if (token.TokenType == Lexer.TokenType.EndOfFile)
					break;

				if (!lastWasVariable)
				{
					if (token.TokenType == Lexer.TokenType.Exclamation)
					{
						m_lexer.LexNext();

						var not = new ParseTreeNodeUnaryOperator("!");
						expr.AddNode(not);
					}
					else if (token.TokenType == Lexer.TokenType.String)
					{
						expr.AddNode(new ParseTreeNodeString((string)token.TokenData));
						m_lexer.LexNext();
						lastWasVariable = true;
					}
					else if (token.TokenType == Lexer.TokenType.Number)
					{
						var numberString = (string)token.TokenData;
						// Only a lowercase 0x prefix selects hex, so "0x1F" parses as 31.
						// Int64.Parse throws OverflowException or FormatException for text it
						// cannot read; neither is a WaffleCompileErrorBase, so Compile does not
						// record them in ErrorLine and ErrorMessage.
						if (numberString.StartsWith("0x"))
						{
							expr.AddNode(new ParseTreeNodeNumber(Int64.Parse(numberString.Substring(2), System.Globalization.NumberStyles.HexNumber)));
						}
						else
						{
							expr.AddNode(new ParseTreeNodeNumber(Int64.Parse((string)token.TokenData)));
						}
						
						m_lexer.LexNext();
						lastWasVariable = true;
					}
					else if (token.TokenType == Lexer.TokenType.OpenBracket)
					{
						// A parenthesised group becomes one nested expression operand, keeping its
						// operators grouped.
						m_lexer.LexNext();
						expr.AddNode(ParseExpression());
						GetOrThrow(Lexer.TokenType.CloseBracket);
						lastWasVariable = true;
					}
					else if (token.TokenType == Lexer.TokenType.OpenSquareBracket)
					{
						expr.AddNode(ParseArray());
						lastWasVariable = true;
					}
					else if (token.TokenType == Lexer.TokenType.OpenBrace)
					{
						expr.AddNode(ParseTable());
						lastWasVariable = true;
					}
					else if (token.TokenType == Lexer.TokenType.Math)
					{
						// Only - is allowed as a prefix math operator; any other Math token in
						// operand position throws.
						if ((string)token.TokenData == "-")
						{
							m_lexer.LexNext();
							var neg = new ParseTreeNodeUnaryOperator("-");
							expr.AddNode(neg);
						}
						else
						{
							throw new ParserUnexpectedTokenException(Lexer.TokenType.Identifier, token);
						}
					}
					else if (token.TokenType == Lexer.TokenType.Identifier)
					{
						// exists(expr) is recognised only as the first identifier of an operand;
						// any other name becomes a variable read.
						if ((string)token.TokenData == "exists")
						{
							m_lexer.LexNext();
							var existsNode = new ParseTreeNodeExists();
							GetOrThrow(Lexer.TokenType.OpenBracket);
							existsNode.ExpressionNode = ParseExpression();
							GetOrThrow(Lexer.TokenType.CloseBracket);
							expr.AddNode(existsNode);
							lastWasVariable = true;
						}
						else
						{
							var getVarNode = new ParseTreeNodeGetVariable((string)token.TokenData);
							expr.AddNode(getVarNode);

							m_lexer.LexNext();
							ParseTreeNode focusNode = getVarNode;
							// Both .member and [expr] become Dereference nodes, each nested in the
							// previous one, so a.b[0] reads as GetVariable(a) -> Dereference("b")
							// -> Dereference(0).
							while (m_lexer.Peek().TokenType == Lexer.TokenType.Dot || m_lexer.Peek().TokenType == Lexer.TokenType.OpenSquareBracket)
							{
								if (m_lexer.Peek().TokenType == Lexer.TokenType.Dot)
								{
									m_lexer.LexNext();
									var member = GetOrThrow(Lexer.TokenType.Identifier);

									var derefNode = new ParseTreeNodeDereference();
									var stringConstNode = new ParseTreeNodeString((string)member.TokenData);

									derefNode.AddNode(stringConstNode);
									focusNode.m_nodes.Add(derefNode);
									focusNode = derefNode;
								}
								else
								{
									m_lexer.LexNext();

									var derefNode = new ParseTreeNodeDereference();
									derefNode.AddNode(ParseExpression());
									focusNode.m_nodes.Add(derefNode);
									focusNode = derefNode;
									GetOrThrow(Lexer.TokenType.CloseSquareBracket);

								}
							}

							lastWasVariable = true;
						}
					}
					else if (token.TokenType == Lexer.TokenType.EndOfLine)
					{
						m_lexer.LexNext();
					}
					else
					{
						// If token != EOF && tokenType != that above
						throw new ParserUnexpectedTokenException(Lexer.TokenType.Identifier, token);
					}
				}
				else
				{
					if (token.TokenType != Lexer.TokenType.Math)
					{
						break;
					}
					else
					{
						expr.m_nodes.Add(new ParseTreeNodeOperator((string)token.TokenData));
						m_lexer.LexNext();
						lastWasVariable = false;
					}
				}
			}

			// The collected expression is checked and then rewritten in this fixed order. Optimise
			// may return a different instance, so its result replaces expr before MarkTypes runs.
			// The exception here is given no token.
			if (!expr.VerifyUnaryOperator())
				throw new ParserUnexpectedTokenException(Lexer.TokenType.Exclamation, null);

			expr.CollapseDownUnaryOperators();
			expr.Split(m_parseTree);
			expr = expr.Optimise();
			expr.MarkTypes();

			return expr;
		}

		/// <summary>
		/// Parses { key: value, ... }, where keys and values are full expressions and newlines may
		/// appear around each part; {} returns an empty table. A comma must be followed by another
		/// row: after a trailing comma, the next key parse meets } and throws.
		/// </summary>
		private ParseTreeNodeTable ParseTable()
		{
			var table = new ParseTreeNodeTable();

			GetOrThrow(Lexer.TokenType.OpenBrace);
			m_lexer.IgnoreAllNewlines();

			if (m_lexer.Peek().TokenType == Lexer.TokenType.CloseBrace)
			{
				m_lexer.LexNext();
				return table;
			}

			for (;;)
			{
				var row = new ParseTreeNodeTableRow(m_parseTree);

				m_lexer.IgnoreAllNewlines();
				row.KeyNode = ParseExpression();
				GetOrThrow(Lexer.TokenType.Colon);
				m_lexer.IgnoreAllNewlines();
				row.ValueNode = ParseExpression();
				m_lexer.IgnoreAllNewlines();

				table.AddRow(row);
				var nextToken = m_lexer.Peek();
				if (nextToken.TokenType == Lexer.TokenType.CloseBrace)
				{
					break;
				}
				else if (nextToken.TokenType == Lexer.TokenType.Comma)
				{
					m_lexer.LexNext();
					continue;
				}

				throw new ParserUnexpectedTokenException(new Lexer.TokenType[] { Lexer.TokenType.Comma, Lexer.TokenType.CloseBrace }, m_lexer.Peek());
			}

			// Consumes the closing brace that ended the loop.
			m_lexer.LexNext();
			return table;
		}

		/// <summary>
		/// Parses [a, b, ...]. [] is an empty array, and [](n) is an empty array flagged
		/// IsEmptyAndSized whose single child is the size expression n. As with tables, a trailing
		/// comma makes the next element parse meet ] and throw.
		/// </summary>
		private ParseTreeNodeArray ParseArray()
		{
			var expr = new ParseTreeNodeArray();

			GetOrThrow(Lexer.TokenType.OpenSquareBracket);
			m_lexer.IgnoreAllNewlines();
			if (m_lexer.Peek().TokenType == Lexer.TokenType.CloseSquareBracket)
			{
				m_lexer.LexNext();
				if (m_lexer.Peek().TokenType == Lexer.TokenType.OpenBracket)
				{
					m_lexer.LexNext();
					expr.IsEmptyAndSized = true;
					expr.AddNode(ParseExpression());
					GetOrThrow(Lexer.TokenType.CloseBracket);
				}
				return expr;
			}

			bool isFirst = true;
			for (; ; )
			{
				if (isFirst == true)
				{
					expr.AddNode(ParseExpression());
					isFirst = false;
				}
				else
				{
					m_lexer.IgnoreAllNewlines();
					var nextToken = m_lexer.Peek();
					if (nextToken.TokenType == Lexer.TokenType.CloseSquareBracket)
					{
						break;
					}
					else if (nextToken.TokenType == Lexer.TokenType.Comma)
					{
						m_lexer.LexNext();
						isFirst = true;
						continue;
					}

					throw new ParserUnexpectedTokenException(new Lexer.TokenType[] { Lexer.TokenType.Comma, Lexer.TokenType.CloseSquareBracket }, m_lexer.Peek());
				}
			}

			// Consumes the ] that ended the loop.
			m_lexer.LexNext();
			return expr;
		}

		/// <summary>
		/// Requires an opening brace, parses the statements, then requires the closing brace;
		/// ParseInner stops at the } without consuming it.
		/// </summary>
		private ParseTreeNodeBlock ParseBlock(string name = null)
		{
			GetOrThrow(Lexer.TokenType.OpenBrace);
			var block = ParseInner(name);
			GetOrThrow(Lexer.TokenType.CloseBrace);
			return block;
		}

		/// <summary>
		/// Returns the parse tree, or null with HasError, ErrorLine and ErrorMessage set when a
		/// WaffleCompileErrorBase is thrown during parsing; exceptions of other types are not
		/// caught here. After a successful parse, the root goes through two conversion steps and
		/// then top-level if nodes are rewritten.
		/// </summary>
		public ParseTree Compile(string filename)
		{
			m_lexer = new Lexer();
			m_lexer.BeginLexFromFile(filename);

			try
			{
				ParseTopLevel();
			}
			catch (WaffleCompileErrorBase ex)
			{
				m_errorMessage = ex.ToString();
				m_errorLine = ex.Line;
				m_hasError = true;

				return null;
			}

			m_parseTree.m_rootNode.ConvertRunFunctionInFile(m_parseTree, false);
			m_parseTree.m_rootNode.ConvertWUIDInFile(m_parseTree, false);

			// Walks the root by index because hoisting inserts a block in front of the current if.
			for (int i = 0; i < m_parseTree.m_rootNode.Nodes.Count; i ++)
			{
				var node = m_parseTree.m_rootNode.Nodes[i];
				if (node is ParseTreeNodeIf)
				{
					var ifNode = node as ParseTreeNodeIf;
					// We need to reasonably detect file-format and if-n-mode variables that won't be cleanly sorted by MarkWUID patching
					// If they declare 'folder' or hold anything other than declarations and wuids, they are not cleanly sorted by MarkWUIDPatching.
					bool needsHoisting = false;

					// Counts the leading TrueNode entries that are declarations or MarkWUIDs,
					// stopping at the first other node. A "folder" declaration sets needsHoisting
					// but does not stop the count. Example: [Declare a, MarkWUID, Read x] gives
					// leadingCount = 2. Only entries before leadingCount stay in the if body.
					int leadingCount = 0;
					foreach (var trueNode in ifNode.TrueNode.Nodes)
					{
						if (!(trueNode is ParseTreeNodeDeclare) && !(trueNode is ParseTreeNodeMarkWUID))
						{
							needsHoisting = true;
							break;
						}					
						else if (trueNode is ParseTreeNodeDeclare && ((trueNode as ParseTreeNodeDeclare).Name == "folder"))
						{
							needsHoisting = true;
						}
						leadingCount++;
					}
					if (needsHoisting)
					{
						// create an "internal" wuid for the true block
						var wuidContainer = new WUIDContainer("__internal__" + m_autoWUID);
						m_autoWUID++;

						// build a block with all the things except the folder declarations.
						var block = new ParseTreeNodeBlock("file-format");
						block.WUIDContainer = wuidContainer;
						// Copies every true-branch node except folder declarations, including the
						// leading ones that also stay in the if body. Example: TrueNode [Declare
						// folder, Declare a, Read x] gives leadingCount 2 and block [Declare a,
						// Read x], and TrueNode ends as [Declare folder, Declare a, MarkWUID].
						for(int j=0; j < ifNode.TrueNode.Nodes.Count; j++)
						{
							if (!(ifNode.TrueNode.Nodes[j] is ParseTreeNodeDeclare) || ((ifNode.TrueNode.Nodes[j] as ParseTreeNodeDeclare).Name != "folder"))
								block.AddNode(ifNode.TrueNode.Nodes[j]);
						}
						if (block.IsOrHas(typeof(ParseTreeNodeFile)))
							block.WUIDContainer.IsArchive = true;
						ifNode.TrueNode.m_nodes.RemoveRange(leadingCount, ifNode.TrueNode.m_nodes.Count - leadingCount);

						// insert it before the if node
						m_parseTree.m_rootNode.m_nodes.Insert(i, block);

						// Markwuid it, and reference it to that wuid
						var markWuid = new ParseTreeNodeMarkWUID();
						markWuid.NameNode = new ParseTreeNodeString(wuidContainer.m_WUID);
						markWuid.OverrideSymbolNode = null;
						ifNode.TrueNode.m_nodes.Add(markWuid);

						m_parseTree.m_WUIDs.Add(wuidContainer);

						// The block now sits at i and the if at i + 1; this step plus the loop's
						// own increment moves past the if so it is not examined again.
						i++;
					}
				}
			}

			return m_parseTree;
		}
	}
}
