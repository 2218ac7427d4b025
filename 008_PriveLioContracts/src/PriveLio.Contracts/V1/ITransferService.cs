namespace PriveLio.Contracts.V1;
