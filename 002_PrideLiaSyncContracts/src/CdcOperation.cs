/*
 * Lists the kinds of row change, with values that are distinct powers of two.
 */
namespace PrideLia.Sync.Contracts;

public enum CdcOperation
{
	Delete = 1,
	Insert = 2,
	Update = 4
}
