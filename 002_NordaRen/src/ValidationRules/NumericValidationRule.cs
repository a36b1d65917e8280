/*
 * Names the kinds of number a numeric input can be validated as.
 */
using System;
using System.Windows.Controls;

namespace NordaRen.ValidationRules
{
    public enum NumericType
    {
        Integer,
        Double,
        UnsignedInteger
    }
}
