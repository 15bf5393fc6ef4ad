/*
 * An immutable pair of a TokenType and its string value, set at construction.
 */
using System;
using UnityEngine;

public class Token
{
	public Token( TokenType type, string value ) {
		Value = value;
		Type = type;
	}
	
	public string Value {
		get; private set;
	}
	
	public TokenType Type {
		get; private set;
	}
}
