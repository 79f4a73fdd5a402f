/*
 * Exposes the NumberingPattern entity unchanged as a business model.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model;

public class NumberingPatternModel : NumberingPattern
{
}
