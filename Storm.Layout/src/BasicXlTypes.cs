namespace Storm.Layout
{
    public enum XlVAlign
    {
        xlVAlignTop = -4160, // from enum XlVAlign
        xlVAlignJustify = -4130, // from enum XlVAlign
        xlVAlignDistributed = -4117, // from enum XlVAlign
        xlVAlignCenter = -4108, // from enum XlVAlign
        xlVAlignBottom = -4107, // from enum XlVAlign
    }

    public enum XlHAlign
    {
        xlHAlignRight = -4152, // from enum XlHAlign
        xlHAlignLeft = -4131, // from enum XlHAlign
        xlHAlignJustify = -4130, // from enum XlHAlign
        xlHAlignDistributed = -4117, // from enum XlHAlign
        xlHAlignCenter = -4108, // from enum XlHAlign
        xlHAlignGeneral = 1, // from enum XlHAlign
        xlHAlignFill = 5, // from enum XlHAlign
        xlHAlignCenterAcrossSelection = 7, // from enum XlHAlign
    };

    public enum XlFormatConditionType
    {
        xlCellValue = 1, // from enum XlFormatConditionType
        xlExpression = 2, // from enum XlFormatConditionType
        xlColorScale = 3, // from enum XlFormatConditionType
        xlDatabar = 4, // from enum XlFormatConditionType
        xlTop10 = 5, // from enum XlFormatConditionType
        xlIconSets = 6, // from enum XlFormatConditionType
        xlUniqueValues = 8, // from enum XlFormatConditionType
        xlTextString = 9, // from enum XlFormatConditionType
        xlBlanksCondition = 10, // from enum XlFormatConditionType
        xlTimePeriod = 11, // from enum XlFormatConditionType
        xlAboveAverageCondition = 12, // from enum XlFormatConditionType
        xlNoBlanksCondition = 13, // from enum XlFormatConditionType
        xlErrorsCondition = 16, // from enum XlFormatConditionType
        xlNoErrorsCondition = 17, // from enum XlFormatConditionType
    };

    public enum XlFormatConditionOperator
    {
        xlBetween = 1, // from enum XlFormatConditionOperator
        xlNotBetween = 2, // from enum XlFormatConditionOperator
        xlEqual = 3, // from enum XlFormatConditionOperator
        xlNotEqual = 4, // from enum XlFormatConditionOperator
        xlGreater = 5, // from enum XlFormatConditionOperator
        xlLess = 6, // from enum XlFormatConditionOperator
        xlGreaterEqual = 7, // from enum XlFormatConditionOperator
        xlLessEqual = 8, // from enum XlFormatConditionOperator
    }
}
