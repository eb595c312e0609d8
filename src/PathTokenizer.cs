/*
 * Splits a property path written with dots and brackets into tokens, then hands them out one at a
 * time. Load replaces the tokens and resets the position; Next returns null before any Load and
 * after the last token.
 */
using System;
using System.Collections.Generic;
namespace SshClient {
internal sealed class PathTokenizer {
private List<string> tokens = null;
private int position = 0;
public PathTokenizer() {
}
public void Load(string path) {
tokens = Tokenize(path);
this.position = 0;
} 
public string Next() {
if (tokens == null || !HasNext()) return null;
return tokens[this.position++];
} 
public bool HasNext() {
return tokens != null && this.position < tokens.Count;
} 
/// <summary>
/// Leading "$" or a "['"/"']" pair means an expression, while a leading "/" never does. A dot
/// counts only when a character follows that is neither "." nor "/": "a.b" is true, "a../x" false.
/// </summary>
public static bool IsPathExpression(string path) {
if (ArrayHelper.jQ(path)) return false;
if (path[0] == '$') return true;
if (path[0] == '/') return false;
if (path.IndexOf("['", System.StringComparison.Ordinal) >= 0 && path.IndexOf("']", System.StringComparison.Ordinal) > 0) return true;
int dot = path.IndexOf('.');
if (dot > 0 && path.Length > dot + 1 && path[dot+1] != '.' && !(path[dot+1] == '/')) return true;
return false;
} 
/// <summary>
/// Two dots in a row emit "..".
/// </summary>
private static List<string> Tokenize(string path) {
List<string> parts = new List<string>();
int start = 0;
int length = path.Length;
char current = '\0';
char previous = '0';
if (!(length > 0)) return parts;
for (int index = 0; index < length; index++) {
current = path[index];
switch (current) {
case '.':
if (previous == '.') {
parts.Add("..");
} else if (index - start > 0) {
parts.Add(ArrayHelper.a(path, start, index));
} 
start = index + 1;
break;
case '[':
if (index - start > 0) {
parts.Add(ArrayHelper.a(path, start, index));
} 
start = index;
break;
// A "]" right after a quote takes the range from start+2 to index-1, skipping the "[" and the
// quotes; otherwise the range runs through the "]" itself.
case ']':
if (previous == '\x27') {
parts.Add(ArrayHelper.a(path, start + 2, index - 1));
} else {
parts.Add(ArrayHelper.a(path, start, index + 1));
} 
start = index + 1;
break;
// Jumps to the closing quote, so dots and brackets inside quotes never split a token.
case '\x27':
for (int closing = index + 1; closing < length; closing++) {
if (path[closing] == '\x27') {
index = closing;
break;
} 
} 
break;
} 
previous = current;
} 
if (start < length) {
parts.Add(ArrayHelper.WU(path, start));
} 
return parts;
} 
} 
}
