await Stubs.Stripe.StripeStub.Build(args).RunAsync();
