using Microsoft.Graph;

namespace TechIDManager.EntraID.Shared
{
    /// <summary>
    /// Creates the application registration that a linked installation signs in with, and makes
    /// it a Global Administrator, through Microsoft Graph.
    /// </summary>
    public static class AzureAppRegistration
    {
        public const string GlobalAdministratorRoleTemplateId = "62e90394-69f5-4237-9190-012177145e10";

        /// <summary>
        /// Creates the application, its service principal and a client secret. Returns the keys
        /// "Application (client) ID", "Service principal ID", "Client secret" and "EndDateTime".
        /// </summary>
        public static async Task<Dictionary<string, string>> CreateAzureApplicationAsync(GraphServiceClient graphClient, string displayName)
        {
            var application = await graphClient.Applications.Request().AddAsync(new Application { DisplayName = displayName });
            var servicePrincipal = await graphClient.ServicePrincipals.Request().AddAsync(new ServicePrincipal { AppId = application.AppId });
            var secret = await graphClient.Applications[application.Id]
                .AddPassword(new PasswordCredential { DisplayName = displayName, EndDateTime = DateTimeOffset.UtcNow.AddYears(2) })
                .Request().PostAsync();

            return new Dictionary<string, string>
            {
                { "Application (client) ID", application.AppId },
                { "Service principal ID", servicePrincipal.Id },
                { "Client secret", secret.SecretText },
                { "EndDateTime", secret.EndDateTime?.ToString("o") ?? "" },
            };
        }

        /// <summary>
        /// Adds the service principal to the Global Administrator directory role, activating the
        /// role from its template first when the tenant has not yet.
        /// </summary>
        public static async Task AssignGlobalAdministratorRoleAsync(GraphServiceClient graphClient, string servicePrincipalId)
        {
            var roles = await graphClient.DirectoryRoles.Request().GetAsync();
            var role = roles.FirstOrDefault(r => r.RoleTemplateId == GlobalAdministratorRoleTemplateId)
                ?? await graphClient.DirectoryRoles.Request().AddAsync(new DirectoryRole { RoleTemplateId = GlobalAdministratorRoleTemplateId });
            await graphClient.DirectoryRoles[role.Id].Members.References.Request().AddAsync(new DirectoryObject { Id = servicePrincipalId });
        }
    }
}
