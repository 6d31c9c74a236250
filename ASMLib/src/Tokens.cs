/*
 * Defines token categories and a variable record with name, byte type and address.
 */
using System;

public enum TokenType : int { None, Label, Im, Id, Key, Op }

public struct VarPair	{ 
	public string Name ;
	public byte Type;
	public string Addr;
}
