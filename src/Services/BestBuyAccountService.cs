using MelveVo.Plugin.Marketplace.BestBuy.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Service for managing BestBuy accounts and related data
/// </summary>
public class BestBuyAccountService
{
    #region Fields

    protected readonly IRepository<BestBuyAccount> _accountRepository;
    protected readonly IRepository<BestBuyOffer> _offerRepository;
    protected readonly IRepository<BestBuyOrder> _orderRepository;
    protected readonly IRepository<BestBuyOrderLine> _orderLineRepository;

    #endregion

    #region Ctor

    public BestBuyAccountService(IRepository<BestBuyAccount> accountRepository,
        IRepository<BestBuyOffer> offerRepository,
        IRepository<BestBuyOrder> orderRepository,
        IRepository<BestBuyOrderLine> orderLineRepository)
    {
        _accountRepository = accountRepository;
        _offerRepository = offerRepository;
        _orderRepository = orderRepository;
        _orderLineRepository = orderLineRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Checks if an account has the minimal configured credentials
    /// </summary>
    /// <param name="account">The account to check</param>
    /// <returns>True if credentials are configured</returns>
    public static bool HasCredentials(BestBuyAccount account)
    {
        return account is not null && !string.IsNullOrWhiteSpace(account.ApiKey);
    }

    /// <summary>
    /// Gets all BestBuy accounts
    /// </summary>
    /// <param name="activeOnly">Whether to return only active accounts</param>
    /// <returns>List of accounts</returns>
    public virtual async Task<IList<BestBuyAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        var accounts = await _accountRepository.Table
            .OrderBy(a => a.DisplayOrder)
            .ThenBy(a => a.Name)
            .ThenBy(a => a.Id)
            .ToListAsync();

        return activeOnly
            ? accounts.Where(account => account.Active && HasCredentials(account)).ToList()
            : accounts;
    }

    /// <summary>
    /// Gets a BestBuy account by id
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>Account</returns>
    public virtual async Task<BestBuyAccount> GetAccountByIdAsync(int accountId)
    {
        return accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;
    }

    /// <summary>
    /// Inserts a BestBuy account
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task InsertAccountAsync(BestBuyAccount account)
    {
        await _accountRepository.InsertAsync(account, false);
    }

    /// <summary>
    /// Updates a BestBuy account
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task UpdateAccountAsync(BestBuyAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account, false);
    }

    /// <summary>
    /// Deletes a BestBuy account and all related data
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task DeleteAccountAsync(BestBuyAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var accountId = account.Id;

        //Delete offers
        await _offerRepository.DeleteAsync(o => o.AccountId == accountId);

        //Delete order lines (via orders)
        var orderIds = await _orderRepository.Table
            .Where(o => o.AccountId == accountId)
            .Select(o => o.Id)
            .ToListAsync();

        foreach (var chunk in orderIds.Chunk(1000))
        {
            await _orderLineRepository.DeleteAsync(l => chunk.Contains(l.BestBuyOrderId));
        }

        //Delete orders
        await _orderRepository.DeleteAsync(o => o.AccountId == accountId);

        //Delete account
        await _accountRepository.DeleteAsync(account, false);
    }

    #endregion
}
