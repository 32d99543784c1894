/*
 * Maps between request models, the Account entity and response models.
 */
using AutoMapper;
using WebApi.Entities;
using WebApi.Models;

namespace WebApi.Helpers;

public class AutoMapperProfile : Profile
{
    public AutoMapperProfile()
    {
        CreateMap<RegisterRequest, Account>();
        CreateMap<CreateRequest, Account>();
        CreateMap<UpdateRequest, Account>()
            .ForAllMembers(x => x.Condition((src, dest, prop) => !string.IsNullOrEmpty(prop as string)));
        CreateMap<Account, AccountResponse>();
        CreateMap<Account, AuthenticateResponse>();
    }
}
