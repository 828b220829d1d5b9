/*
 * Records that System.Text.Json fills from a finance overview payload, each property bound to the
 * camel-case JSON name in its attribute. FinanceOverview is the root: it holds a summary, a
 * transaction list, monthly totals and expense category shares. The summary and transaction
 * records also expose computed properties that turn raw amounts and status codes into formatted
 * text, German labels and colour codes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record FinanceSummary(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("balance")] decimal Balance,
    [property: JsonPropertyName("income")] decimal Income,
    [property: JsonPropertyName("expenses")] decimal Expenses,
    [property: JsonPropertyName("fines")] decimal Fines,
    [property: JsonPropertyName("isSimulation")] bool IsSimulation)
{
    /// <summary>
    /// N2 gives two decimals with group separators for the current culture, so Balance 1234.5 with
    /// Currency "EUR" renders "1,234.50 EUR" under en-US.
    /// </summary>
    public string BalanceText => $"{Balance:N2} {Currency}";
    public string IncomeText => $"{Income:N2} {Currency}";
    public string ExpensesText => $"{Expenses:N2} {Currency}";
    public string FinesText => $"{Fines:N2} {Currency}";
}

public sealed record FinanceTransactionListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("receiptRef")] string ReceiptRef,
    [property: JsonPropertyName("postedAt")] DateTimeOffset? PostedAt,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("author")] string Author)
{
    /// <summary>
    /// Only the exact string "CREDIT" counts as income; any other value, including null or
    /// lowercase, is shown as an expense. For example, Amount 12.5 with Direction "CREDIT" gives
    /// "+12.50", and with any other direction gives "-12.50".
    /// </summary>
    public string DirectionLabel => Direction == "CREDIT" ? "Einnahme" : "Ausgabe";
    public string AmountText => Direction == "CREDIT" ? $"+{Amount:N2}" : $"-{Amount:N2}";
    public string AmountColor => Direction == "CREDIT" ? "#42D77D" : "#EF6672";
    /// <summary>
    /// An unrecognised status code is shown unchanged.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "POSTED" => "Gebucht",
        "REVERSED" => "Storniert",
        "PENDING" => "Offen",
        "REJECTED" => "Abgelehnt",
        _ => Status
    };
    /// <summary>
    /// Only posted entries can be reversed, and never an entry whose category is "STORNO".
    /// </summary>
    public bool CanReverse => Status == "POSTED" && Category != "STORNO";
}

public sealed record FinanceMonthItem(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("income")] decimal Income,
    [property: JsonPropertyName("expenses")] decimal Expenses);

public sealed record FinanceCategoryItem(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("sharePercent")] decimal SharePercent);

public sealed record FinanceOverview(
    [property: JsonPropertyName("summary")] FinanceSummary Summary,
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("transactions")] IReadOnlyList<FinanceTransactionListItem> Transactions,
    [property: JsonPropertyName("months")] IReadOnlyList<FinanceMonthItem> Months,
    [property: JsonPropertyName("expenseCategories")] IReadOnlyList<FinanceCategoryItem> ExpenseCategories);
